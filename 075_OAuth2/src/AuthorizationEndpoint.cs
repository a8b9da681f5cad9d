/*
 * Handles an authorization request and writes the outcome as JSON to the response.
 * ProcessAuthorizationRequest sets the cross-origin headers first and answers an OPTIONS request
 * with 200 and no body. Otherwise it builds an OAuth2Request, checks the client's access script
 * against the caller's environment token, and passes control to either SetError or Generate.
 * Generate issues an access token, a refresh token and an optional id token. When the lifetime is
 * positive, it also records an expiring client session on the user session and commits it.
 * SetError and Generate both dispose the output stream after writing, so each request gets only
 * one of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.Server.Auth;
using Galdezo.Server.BLL;
using Galdezo.Server.IdentityProvider.OAuth2;
using Galdezo.WebServer;

#region OAuth2.Server_00_Provider

internal class AuthorizationEndpoint
{
    /// <summary>
    /// The headers are set before the OPTIONS check so that preflight replies carry them as well.
    /// </summary>
    public static void ProcessAuthorizationRequest(HttpContext context, Zone zone, Provider provider)
    {
        HttpRequest request = context.Request;

        //Setting Headers
        HttpResponse response = context.Response;
        response.Headers.Set("Access-Control-Allow-Origin", "Origin");
        response.Headers.Add("Access-Control-Allow-Methods", (string.IsNullOrEmpty(request.Headers["Origin"]) ? context.Request.Url : new Uri(request.Headers["Origin"])).GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped));
        response.Headers.Add("Access-Control-Expose-Headers", "X-Content-Type-Options");
        response.Headers.Add("Access-Control-Allow-Headers", "*" + "X-Slide-Authorization");
        //check if options
        if (request.Method == "OPTIONS")
        {
            response.StatusCode = HttpStatusCode.OK;
            return;
        }


        OAuth2Request tokenRequest = OAuth2Request.FromHttpRequest(zone, provider, context);

        // Without a session no token can be issued, so the exception goes up to the caller and
        // nothing is written here.
        if (tokenRequest.Session == null)
        {
            throw new OAuth2InvalidRequestException("Invalid client id - ");
        }

        // The same token serves as the input to the access script and as the environment that
        // Generate signs and encrypts with.
        EnvironmentContextToken token = EnvironmentContextToken.Get(context, tokenRequest.Session, false);
        // Because of the null-conditional call, a client with no AccessScript compares null to
        // false, which is false, so only an explicit failed match denies access.
        if (tokenRequest.Client.AccessScript?.Match(token) == false)
        {
            LogManager.Write(LogLevel.Debug, "Access verboten!");
            // Access is denied before any token or session state is created.
            SetError(context, "invalid_request", "");
            return;
        }

        //Setting the response stream
        Generate(context, token, tokenRequest.Session, provider, tokenRequest.Client, tokenRequest);
    }

    /// <summary>
    /// Serializes a two-key error object and disposes the output stream, so nothing more can be
    /// written to the response afterwards.
    /// </summary>
    private static void SetError(HttpContext context, string error, string error_description)
    {
        HttpResponse response = context.Response;

        Dictionary<string, string> errorobj = new Dictionary<string, string>
                                              {
                                                  {
                                                      "error", error
                                                  },
                                                  {
                                                      "error_description", error_description
                                                  }
                                              };

        using (System.IO.Stream responsestream = response.OutputStream)
        {
            JsonSerializer.ToStream(errorobj, responsestream);
        }
    }

    private static void Generate(HttpContext context, EnvironmentContext environment, Session session, Provider provider, Client client, OAuth2Request tokenRequest)
    {
        HttpResponse response = context.Response;
        // Starts at the access token lifetime and is raised only by the id token lifetime; the
        // refresh token lifetime is not counted. For example, access 3600 and id 7200 with the
        // IdToken scope gives 7200.
        int longestvalidity = client.AccessTokenLifetime;

        Dictionary<string, string> responseobj = new Dictionary<string, string>();
        responseobj["ident_lvl"] = "1";


        //Calculate and fill AccessToken lifetime
        SignedGrant at = new SignedGrant(session, client, tokenRequest);
        responseobj["access_token"] = at.CreateSignedToken(environment, client.AccessTokenLifetime);
        responseobj["expires_in"] = client.AccessTokenLifetime.ToString();

        EncryptedGrant rt = new EncryptedGrant(session, client, tokenRequest);
        responseobj["refresh_token"] = rt.CreateEncryptedToken(environment, client.RefreshTokenLifetime);

        if (tokenRequest.Scopes.Contains("IdToken"))
        {
            IdToken it = new IdToken(session, client, tokenRequest);
            // The id token is built from the access token string already stored above, so the
            // access token must be created first.
            responseobj["id_token"] = it.ToSignedString(environment, responseobj["access_token"], client.IdTokenLifetime);

            if (longestvalidity < client.IdTokenLifetime)
            {
                longestvalidity = client.IdTokenLifetime;
            }
        }

        responseobj["token_type"] = string.Join(" ", tokenRequest.Scopes);

        response.ContentType = "application/json;charset=UTF-8";
        response.StatusCode = HttpStatusCode.OK;

        // A zero or negative lifetime skips the session record entirely.
        if (longestvalidity > 0)
        {
            // A session that is not writable is reloaded past the cache so that it can be changed
            // and committed.
            if (session.ObjectState != DataObjectState.Writable)
            {
                session = environment.Zone.Sessions.Get(session.ID, CacheBehavior.Bypass);
            }

            // The key combines the provider and client IDs, which gives each pair its own entry on
            // the session.
            ClientSession clientsession = session.GetDataObject<ClientSession>("Provider.Session." + provider.ID + "." + client.ID, true);

            string sessionID = Guid.NewGuid().ToString();
            // The expiry is now plus longestvalidity seconds, stored in UTC; 7200 gives two hours
            // from now.
            clientsession.SetSession(sessionID, DateTime.Now.AddSeconds(longestvalidity).ToUniversalTime());
            // The commit finishes before the body is written, so the record exists once the client
            // receives its tokens.
            session.Commit();
        }

        // Identification information
        if (tokenRequest.SilentLogin)
        {
            // For silent login, id is the Base64Url form of a JSON object that holds the session
            // identity and the zone ID.
            responseobj["id"] = Base64Url.Encode(JsonSerializer.ToString(new Dictionary<string, object>
                                                                         {
                                                                             {
                                                                                 "session_identity", session.Identity
                                                                             },
                                                                             {
                                                                                 "session_zone_id", environment.Zone.ID.ToString()
                                                                             }
                                                                         }));
        }


        //Setting the response stream
        using (System.IO.Stream responsestream = response.OutputStream)
        {
            // Disposing the output stream completes the response body.
            JsonSerializer.ToStream(responseobj, responsestream);
        }
    }
}

#endregion
