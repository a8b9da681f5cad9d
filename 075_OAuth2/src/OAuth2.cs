/*
 * Issues and reads two kinds of compact JOSE tokens that carry a session, a client id and a scope
 * list, and routes requests to the OAuth2 endpoints of one identity provider. EncryptedGrant
 * writes a long-lived JWE with typ "session". SignedGrant writes a short-lived HS256 JWS and
 * parses tokens only when their typ is "PushedRequest". Both classes get keys from the Zone and
 * look the session up again by id when parsing. OAuth2EndpointHandler picks the provider from a
 * GUID in the path and hands the request to an endpoint class. It reports any exception either as
 * a JSON error body or as an error page.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.Server.Auth;
using Galdezo.Server.BLL;
using Galdezo.WebServer;
using Galdezo.Server.IdentityProvider.OAuth2;
using System.IO;
using RequestHandler = Galdezo.Server.BLL.RequestHandler;



/// <summary>
/// Holds a session, client id and scopes, taken either from a live request or out of an encrypted
/// token; the private constructor exists for ParseEncryptedToken, which fills the private setters
/// itself.
/// </summary>
class EncryptedGrant
{
	internal Galdezo.Server.BLL.Session Session { get; private set; }
	internal string ClientId { get; private set; }
	internal string[] Scope { get; private set; }

	private EncryptedGrant()
	{

	}

	internal EncryptedGrant(Galdezo.Server.BLL.Session session, Client clientId, AuthorizeRequest authorizeRequest)
	{
		ClientId = clientId.ClientId;
		Scope = authorizeRequest.Scope;
		Session = session;
	}

	internal EncryptedGrant(Galdezo.Server.BLL.Session session, Client clientId, OAuth2Request request)
	{
		ClientId = clientId.ClientId;
		Scope = request.Scopes;
		Session = session;
	}

	/// <summary>
	/// lifeTime is in seconds; the default 7776000 is 90 days, and -1 leaves exp out so the token
	/// has no time limit.
	/// </summary>
	internal string CreateEncryptedToken(EnvironmentContext context, int lifeTime = 7776000)
	{
		var zone = context.Zone;
		var claimsSet = new JwtClaimsSet
			{
                { "typ", "session" },
                { "session_id", Session.ID },
                { "client_id", ClientId },
                { "scope", Scope }
			};

		// nbf is set 5 seconds back and exp 5 seconds past the lifetime, so a token made at second
		// 1000 with lifeTime 60 carries nbf 995 and exp 1065.
		claimsSet["nbf"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5;

		if (lifeTime != -1)
		{
			claimsSet["exp"] = DateTimeOffset.UtcNow.AddSeconds(lifeTime).ToUnixTimeSeconds() + 5;
		}

		// Uses A128KW key wrapping with A128CBC-HS256 content encryption after deflate; the zone
		// supplies the key here and in DecryptJwe when parsing.
		var jwe = new JsonWebEncryption(new JweHeader(JweAlgorithm.A128KW, JweEncryption.A128CBC_HS256) { Compression = JweCompression.Deflate }, claimsSet);
		zone.EncryptJwe(jwe);
		return jwe.ToString();
	}

	/// <summary>
	/// The state is checked before decrypting so a token that is not encrypted is rejected; claims
	/// are read only after DecryptJwe.
	/// </summary>
	internal static EncryptedGrant ParseEncryptedToken(Zone zone, string token)
	{
		var jwe = JsonWebEncryption.Parse(token);

		if (jwe.State != JweState.Encrypted)
		{
			throw new OAuth2InvalidRequestException("invalid_session");
		}

		zone.DecryptJwe(jwe);

		if (!jwe.Claims["typ"].ToString().Equals("session"))
		{
			throw new OAuth2InvalidRequestException("session_not_valid");
		}

		var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

		if (now < Convert.ToInt64(jwe.Claims["nbf"].ToString()))
		{
			throw new OAuth2InvalidRequestException("session_not_satisfied");
		}

		// nbf must be present, but exp is checked only when present, which matches tokens created
		// with lifeTime -1.
		if (jwe.Claims.ContainsKey("exp") && now > Convert.ToInt64(jwe.Claims["exp"].ToString()))
		{
			throw new OAuth2InvalidRequestException("session_expired");
		}
		else
		{
			var grant = new EncryptedGrant();
			grant.ClientId = jwe.Claims["client_id"].ToString();
			// Tries the cached session first, then a Fresh lookup; if neither finds it, Session
			// stays null and the grant is still returned.
			grant.Session = zone.Sessions.Get(Guid.Parse(jwe.Claims["session_id"].ToString()), CacheBehavior.Default, CacheAccess.Default);

			if (grant.Session == null)
			{
				grant.Session = zone.Sessions.Get(Guid.Parse(jwe.Claims["session_id"].ToString()), CacheBehavior.Fresh, CacheAccess.Default);
			}

			var scopes = new List<string>();

			// Without a scope claim, Scope becomes an empty array rather than null; entries that
			// are not strings become null through the as cast.
			if (jwe.Claims.ContainsKey("scope"))
			{
				foreach (object scope in jwe.Claims["scope"] as List<object>)
				{
					scopes.Add(scope as string);
				}
			}

			grant.Scope = scopes.ToArray();

			return grant;
		}
	}
}


/// <summary>
/// Serves the OAuth2 endpoints of a provider named by a GUID inside the request path.
/// </summary>
class OAuth2EndpointHandler : RequestHandler
{
    public override bool Dynamic => true;

    public OAuth2EndpointHandler() : base("/OAuth2/")
    {
        this.Session = false;
        SLO.RegisterLogoutHandler(new SLO.LogoutHandler(Galdezo.Server.IdentityProvider.OAuth2.EndPoints.Logout.GetLogoutActions));

    }

    public override bool Match(string path)
    {
        // Needs at least 49 characters, the first 5 matching "/OAut" and characters 41 to 48
        // matching "/endpoin", ignoring case.
        if (path.Length < 49)
            return false;
        if (string.Compare("/OAuth2/", 0, path, 0, 5, StringComparison.OrdinalIgnoreCase) != 0)
            return false;
        if (string.Compare("/endpoints/", 0, path, 41, 8, StringComparison.OrdinalIgnoreCase) != 0)
            return false;
        return true;
    }

    protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
    {
        HttpRequest request = httpContext.Request;
        // With no Content-Type, the ?. yields null and null != -1 is true, so errors default to
        // JSON.
        bool isJSON = request.ContentType?.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) != -1;
        HttpResponse response = httpContext.Response;
        try
        {
            // Uses the context's zone, or else resolves one from the request host; a missing zone
            // reports invalid_client_id, the same code as a bad provider id.
            Zone zone = context?.Zone ?? Database.System.Zones.Resolve(httpContext.Request.Url.Host);

            if (zone == null)
            {
                throw new OAuth2InvalidRequestException("invalid_client_id");
            }

            string absPath = Uri.UnescapeDataString(request.Url.AbsolutePath);
            Guid idPart = Guid.Empty;

            // The /OAuth2/ portion of the path spec has already been matched, we now need to see if there's an ID included
            if (!Guid.TryParse(absPath.Substring(5, 36), out idPart) || (idPart == Guid.Empty))
            {
                throw new OAuth2InvalidRequestException("invalid_client_id");
            }

            // Provider lookup and the endpoint calls run under the elevated context, or under
            // System when there is no context.
            using (new EnvironmentScope(context?.Elevated ?? EnvironmentContext.System))
            {
                Provider provider = zone.IdentityProviders.Get(idPart) as Provider;

                if (provider == null)
                {
                    throw new OAuth2InvalidRequestException("invalid_client_id");
                }

                if (!provider.Enabled)
                {
                    throw new OAuth2InvalidRequestException("disabled_client");
                }

                // Everything from index 49 onward selects the endpoint; a path of exactly 49
                // characters gives "" and unsupported_request, and an unknown name gives
                // invalid_client_id.
                string spec = absPath.Substring(49);

                switch (spec)
                {
                    case "":
                        throw new OAuth2InvalidRequestException("unsupported_request");
                    case "logoff":
                        {
                            // Each case sets isJSON before delegating, so an exception thrown
                            // inside that endpoint is reported in its format; logoff errors always
                            // get the error page.
                            isJSON = false;

                            LogManager.Write(LogLevel.Info, "Logoff");

                            // When no context was passed in, one is built from the HTTP session
                            // through EnvironmentContextToken.Get.
                            AuthorizeEndpoint.HandleAuthorizeRequest(httpContext, context ?? EnvironmentContextToken.Get(httpContext, httpContext.Session as Galdezo.Server.BLL.Session, true), provider);

                            break;
                        }
                    case "session":
                        {
                            isJSON = true;

                            LogManager.Write(LogLevel.Info, "Session");

                            AuthorizationEndpoint.ProcessAuthorizationRequest(httpContext, zone, provider);

                            break;
                        }
                    case "userinfo":
                        {
                            isJSON = true;

                            LogManager.Write(LogLevel.Info, "UserInfo");

                            UserInfoEndpoint.HandleUserInfoRequest(httpContext, zone, provider);

                            break;
                        }
                    // All three names reach the same configuration handler and all log as "totp".
                    case "totp":
                    case "config":
                    case "configuration":
                        {
                            isJSON = true;

                            LogManager.Write(LogLevel.Info, "totp");

                            Galdezo.Server.IdentityProvider.OAuth2.EndPoints.Configuration.HandleRequest(httpContext, zone, provider);
                            break;
                        }
                    default:
                        {
                            throw new OAuth2InvalidRequestException("invalid_client_id");
                        }


                }
            }
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, ex);

            if (isJSON)
            {
                var dict = new Dictionary<string, string>();
                // OAuth2Exception supplies its own code and description; any other exception
                // becomes server_error with its raw message.
                var authError = ex as OAuth2Exception;

                if (authError != null)
                {
                    dict["error"] = authError.Code;
                    dict["error_description"] = authError.Description;
                }
                else
                {
                    dict["error"] = "server_error";
                    dict["error_description"] = ex.Message;
                }


                response.ContentType = "application/json";
                // Errors are still sent with status 200, so a client must look at the error field.
                response.StatusCode = HttpStatusCode.OK;

                // Disposing the output stream ends the response body after the JSON is written.
                using (Stream stream = response.OutputStream)
                {
                    JsonSerializer.ToStream(dict, stream);
                }
            }
            else
            {
                base.ShowErrorPage(httpContext, ex);
            }
        }
    }
}

/// <summary>
/// Same shape as EncryptedGrant, but its tokens are signed rather than encrypted.
/// </summary>
class SignedGrant
{
    internal Galdezo.Server.BLL.Session Session { get; private set; }
    internal string ClientId { get; private set; }
    internal string[] Scope { get; private set; }

    private SignedGrant()
    {

    }

    internal SignedGrant(Galdezo.Server.BLL.Session session, Client clientId, AuthorizeRequest authorizeRequest)
    {
        Session = session;
        ClientId = clientId.ClientId;
        Scope = authorizeRequest.Scope;
    }

    internal SignedGrant(Galdezo.Server.BLL.Session session, Client clientId, OAuth2Request request)
    {
        Session = session;
        ClientId = clientId.ClientId;
        Scope = request.Scopes;
    }

    /// <summary>
    /// The default lifetime is 900 seconds, 15 minutes, and exp is always set.
    /// </summary>
    internal string CreateSignedToken(EnvironmentContext context, int lifeTime = 900)
    {
        var zone = context.Zone;
        var claimsSet = new JwtClaimsSet
            {
                { "iss", "https://" + (Session.Parent as Zone).VirtualHost },
                { "client_id", ClientId },
                { "sub", context.User?.ID ?? Guid.NewGuid().ToString() },
                { "aud", "OAuth2" },
                { "session_id", Session.ID }
            };

        claimsSet["nbf"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5;
        claimsSet["exp"] = DateTimeOffset.UtcNow.AddSeconds(lifeTime).ToUnixTimeSeconds() + 5;
        // iat comes from the session's creation time, not from this call, so it can lie well
        // before nbf.
        claimsSet["iat"] = new DateTimeOffset(Session.CreatedAt).ToUnixTimeSeconds();

        claimsSet["scope"] = Scope;

        var jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claimsSet);
        zone.SignJws(jws);
        return jws.ToString();
    }

    /// <summary>
    /// A token must be signed, then pass zone verification, and must carry typ "PushedRequest";
    /// unlike the encrypted form, nbf, exp and scope are all read without checking that they are
    /// present.
    /// </summary>
    internal static SignedGrant ParseSignedToken(Zone zone, string request)
    {
        var jws = JsonWebSignature.Parse(request);

        if (jws.State != JwsState.Signed)
        {
            throw new OAuth2InvalidRequestException("invalid_PushedRequest");
        }

        zone.VerifyJws(jws);

        if (jws.State != JwsState.Verified)
        {
            throw new OAuth2InvalidRequestException("invalid_PushedRequest");
        }

        if (!jws.Claims["typ"].ToString().Equals("PushedRequest"))
        {
            throw new OAuth2InvalidRequestException("PushedRequest_not_valid");
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        if (now < Convert.ToInt64(jws.Claims["nbf"].ToString()))
        {
            throw new OAuth2InvalidRequestException("PushedRequest_not_satisfied");
        }
        else if (now > Convert.ToInt64(jws.Claims["exp"].ToString()))
        {
            throw new OAuth2InvalidRequestException("PushedRequest_expired");
        }
        else
        {
            var grant = new SignedGrant();
            grant.ClientId = jws.Claims["client_id"].ToString();
            // Same lookup order as the encrypted form: cached session first, then Fresh, and
            // Session may end up null.
            grant.Session = zone.Sessions.Get(Guid.Parse(jws.Claims["session_id"].ToString()), CacheBehavior.Default, CacheAccess.Default);

            if (grant.Session == null)
            {
                grant.Session = zone.Sessions.Get(Guid.Parse(jws.Claims["session_id"].ToString()), CacheBehavior.Fresh, CacheAccess.Default);
            }

            var scopes = new List<string>();

            foreach (object scope in jws.Claims["scope"] as List<object>)
            {
                scopes.Add(scope as string);
            }

            grant.Scope = scopes.ToArray();

            return grant;
        }
    }
}
