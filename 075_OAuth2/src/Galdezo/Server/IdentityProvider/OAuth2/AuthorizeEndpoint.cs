/*
 * Handles GET requests to a provider's OAuth2 authorize endpoint. It either starts a new request
 * from the query string or resumes one stored in the session when Action=Continue.
 * HandleAuthorizeRequest loads or creates the session and its cookie, then resolves the client.
 * From there it sends the user to a login page through AskAuthorization, returns an error result,
 * or issues grants through SendAuthorizationResult. A pending request is stored in the session
 * under a key built from the provider ID and is removed when the request continues, so the login
 * page must send back the stored Id. Every result goes through SendRedirect, which sends it as a
 * query, a fragment or a template-rendered post, depending on the request's response mode.
 */
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.Server.Auth;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;
using Galdezo.WebServer;
using System;
using System.Collections.Specialized;
using Session = Galdezo.Server.BLL.Session;

namespace Galdezo.Server.IdentityProvider.OAuth2
{
    /// <summary>
    /// Holds only static methods, so nothing is kept between calls except what is written to the
    /// session.
    /// </summary>
    class AuthorizeEndpoint
    {
       
        /// <summary>
        /// Delivers the parameters in qp to url in the way mode requests. For Query, the separator
        /// depends on whether url already has a query, so "/cb?a=1" gets "&amp;code=…" while "/cb"
        /// gets "?code=…". For Fragment, the parameters follow "#". For JsMessage and FormPost, the
        /// parameters are copied into a nested dictionary and rendered by a template instead of a
        /// redirect. Any other mode value sends nothing.
        /// </summary>
        static void SendRedirect(HttpContext context, string url, NameValueCollection qp, ResponseMode mode)
        {
            switch (mode)
            {
                case ResponseMode.Query:
                    context.Response.Redirect(url + (url.IndexOf('?') != -1 ? '&' : '?') + HttpQuery.Create(qp));
                    break;

                case ResponseMode.Fragment:
                    context.Response.Redirect(url + "#" + HttpQuery.Create(qp));
                    break;

                case ResponseMode.JsMessage:
                    {
                        // The "type" entry carries the mode name, which is "JsMessage" here, for
                        // the RelayMessage template.
                        var data = new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "type", mode.ToString() },
                            { "postUrl", url },
                            { "values", new System.Collections.Generic.Dictionary<string, object>() }
                        };
                        // Each key is copied with the value that the NameValueCollection indexer
                        // returns, so a key added more than once arrives as one comma-joined
                        // string.
                        foreach (string key in qp.AllKeys)
                            ((System.Collections.Generic.Dictionary<string, object>)data["values"])[key] = qp[key];
                        context.TemplateRequest("RelayMessage", data);
                        return;
                    }

                case ResponseMode.FormPost:
                    {
                        var data = new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "postUrl", url },
                            { "values", new System.Collections.Generic.Dictionary<string, object>() }
                        };
                        foreach (string key in qp.AllKeys)
                            ((System.Collections.Generic.Dictionary<string, object>)data["values"])[key] = qp[key];
                        context.TemplateRequest("ResponseModePost", data);
                        return;
                    }
            }
        }

        /// <summary>
        /// Sends an error-style result. Callers pass an error word in state and a detail in
        /// session_state, which go out as the code and session_state parameters, together with the
        /// client's own state if it sent one. No client check and no token issuance happen here.
        /// </summary>
        static void SendAuthorizationResult(HttpContext context, Provider provider, AuthorizeRequest authorizeRequest, string state = null, string session_state = null)
        {
            NameValueCollection qp = new NameValueCollection();
            qp.Add("code", state);
            qp.Add("session_state", session_state);
            if(authorizeRequest.State != null)
            {
                qp["state"] = authorizeRequest.State;
            }

            SendRedirect(context, authorizeRequest.RedirectUri, qp, authorizeRequest.ResponseMode);
        }

        /// <summary>
        /// Builds the success response for every grant named in the response type flags. Each
        /// requested grant adds its own parameters, and seconds ends up as the longest lifetime
        /// among them; for example, a code lifetime of 60 and a token lifetime of 3600 give 3600.
        /// The token and id_token branches throw if the client disallows implicit issuance, and
        /// they do so before anything is sent.
        /// </summary>
        static void SendAuthorizationResult(HttpContext context, EnvironmentContext environment, Session session, Provider provider, Client client, AuthorizeRequest authorizeRequest)
        {
            NameValueCollection qp = new NameValueCollection();
            string state = authorizeRequest.State;
            if(authorizeRequest.State != null)
            {
                qp["state"] = authorizeRequest.State;
            }
            Int32 seconds = 0;
            if (authorizeRequest.ResponseType.HasFlag(ResponseType.code))
            {
                EncryptedAuthCode acGrant = new EncryptedAuthCode(session, client, authorizeRequest);
                qp["code"] = acGrant.ToEncryptedString(environment, client.CodeLifetime);
                if (seconds < client.CodeLifetime)
                {
                    seconds = client.CodeLifetime;
                }
            }

            if (authorizeRequest.ResponseType.HasFlag(ResponseType.token))
            {
                if (!client.ImplicitAccessToken)
                {
                    throw new OAuth2InvalidRequestException("implicit token grant not allowed");
                }
                qp["token_type"] = "Bearer";
                SignedGrant atGrant = new SignedGrant(session, client, authorizeRequest);
                qp["access_token"] = atGrant.CreateSignedToken(environment, client.AccessTokenLifetime);
                qp["expires_in"] = client.AccessTokenLifetime.ToString();
                if (seconds < client.AccessTokenLifetime)
                {
                    seconds = client.AccessTokenLifetime;
                }
               
            }
            if (authorizeRequest.ResponseType.HasFlag(ResponseType.id_token))
            {
                if (!client.ImplicitIdToken)
                {
                    throw new OAuth2InvalidRequestException("implicit token grant not allowed");
                }
                IdToken iTGrant = new IdToken(session, client, authorizeRequest);
                // qp["access_token"] is null when no token was requested, so in that case the ID
                // token is signed without an access token to bind to.
                qp["id_token"] = iTGrant.ToSignedString(environment, qp["access_token"], client.IdTokenLifetime);
                if(seconds < client.IdTokenLifetime)
                {
                    seconds = client.IdTokenLifetime;
                }
            }

            // A client session entry, keyed by provider ID and client ID, is created or loaded and
            // then committed only when at least one grant was issued.
            if (seconds > 0)
            {
                var csession = SessionHelper.GetDataObject<ClientSession>(session, StringDecoder.Decode("", 62396) + provider.ID.ToString() + "." + client.ID.ToString(), true);
                string state_id = Guid.NewGuid().ToString();
                var csessiontime = default(DateTime);
                csessiontime = csessiontime.AddSeconds(seconds);
                csession.SetSession(state_id, csessiontime.ToUniversalTime());
                session.Commit();
            }


            SendRedirect(context, authorizeRequest.RedirectUri, qp, authorizeRequest.ResponseMode);
        }

        /// <summary>
        /// With prompt=none no login page may be shown, so the request ends at once with
        /// login_required. Otherwise the request gets a fresh Id and is stored in the session under
        /// a provider-specific key. The session is committed before the redirect because the
        /// continuation call reads the request back from there.
        /// </summary>
        static void AskAuthorization(HttpContext context, Session session, Provider provider, AuthorizeRequest authorizeRequest)
        {
            if (authorizeRequest.Prompt.HasFlag(Prompt.none))
            {               
                LogManager.Write(LogLevel.Info, "Interaktionsfreier Login angefragt.");
                SendAuthorizationResult(context, provider, authorizeRequest, "login_required", "error_session_not_found");
            }
            else
            {
                authorizeRequest.Id = Guid.NewGuid();
                SessionHelper.SetDataObject(session, StringDecoder.Decode("", 57970) + provider.ID.ToString(), authorizeRequest);
                session.Commit();
                LogManager.Write(LogLevel.Info, "SessionToken erstellt");

                // The login page URL carries the Id, which has to come back with Action=Continue
                // to resume this request.
                context.Response.Redirect(String.Format(StringDecoder.Decode("", 62740), ServerIdentity.ServerId, Uri.EscapeDataString(provider.RelativeBaseUrl + "Fragments/LoginRequesting.html?Id=" + authorizeRequest.Id.ToString())));
            }
        }

        public static void HandleAuthorizeRequest(HttpContext context, EnvironmentContext environment, Provider provider)
        {
            HttpRequest httpRequest = context.Request;
            HttpResponse httpResponse = context.Response;
            // Only GET is accepted; any other method is rejected before the session is touched.
            if (httpRequest.Method != "GET")
            {
                throw new OAuth2InvalidRequestException("authorize endpoint not supporting HTTP-Method");

            }

            // Session und Cookie erstellen bzw. laden
            Session session = SessionHelper.GetOrCreateSession(environment, true);
            // The cookie is set before any branch so that the same session is found again after
            // the round trip through the login page.
            SessionHelper.SetCookie(session, context);

            string Action = httpRequest.QueryString.Get("Action");
            AuthorizeRequest authorizeRequest;
            Client client;
            // Continuation path: the request is taken from the session instead of the query
            // string, so its parameters are the ones validated on the first call.
            if (Action != null && Action.Equals("Continue"))
            {
                Guid id;
                // If Id is missing or malformed, id stays Guid.Empty. It then will not equal an Id
                // created with Guid.NewGuid, so the request is rejected.
                Guid.TryParse(httpRequest.QueryString.Get("Id"), out id);
                authorizeRequest = SessionHelper.GetDataObject<AuthorizeRequest>(
                    session, StringDecoder.Decode("", 60928) + provider.ID.ToString(), false);
                if (authorizeRequest == null || authorizeRequest.Id != id)
                {
                    throw new OAuth2InvalidRequestException("State enthält ungültige Daten");
                }
                // Removing the stored request means each stored request can be continued only
                // once.
                SessionHelper.RemoveDataObject(session, StringDecoder.Decode("", 60928) + provider.ID.ToString());
                LogManager.Write(LogLevel.Info, "SessionToken entfernt.");
                client = provider.GetClient(authorizeRequest.ClientId);
            }
            else
            {
                authorizeRequest = new AuthorizeRequest(provider, context);
                client = provider.GetClient(authorizeRequest.ClientId);
                LogManager.Write(LogLevel.Info, "Client mit Client_ID {0} wurde erkannt", client?.ClientId);
            }

            // Both paths reach this check, because GetClient may return null for an unknown
            // client_id.
            if (client == null)
            {
                throw new OAuth2UnauthorizedClient("Unknown Client");
            }

            // When the environment's token is not a workspace access token, the user is sent to
            // log in, or receives login_required, instead of receiving grants.
            if (!(environment.Token is AccessTokenWorkspace))
            {
                AskAuthorization(context, session, provider, authorizeRequest);
                return;
            }

            // wenn schon arbeitsbereichsanmeldung dann nur wenn der neue der kundenzugriffsanmeldung entspricht weiterleiten
            if (client.AccessScript?.Match(environment) == false)
            {
                // Reached only when the client has an AccessScript and that script rejects the
                // environment. A client without a script gives null here and skips this branch.
                LogManager.Write(LogLevel.Error, "AccessToken für den Kunden ist ermöglicht, aber die Anfrage ist ein für kundenunabhängigen Zugriff valides Token");
                SendAuthorizationResult(context, provider, authorizeRequest, "access_denied_no_workspace", "error_token_not_matched");
                return;
            }

            // Only a Prompt exactly equal to login stops here; a value combining login with other
            // flags passes on.
            if (authorizeRequest.Prompt == Prompt.login)
            {
                throw new OAuth2InvalidRequestException("Die Authorisierung wird nicht fortgesetzt.");
            }

            // All checks have passed, so the requested grants are issued and sent to the redirect
            // URI.
            SendAuthorizationResult(context, environment, session, provider, client, authorizeRequest);
        }
    }
}
