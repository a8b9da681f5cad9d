/*
 * Authenticates the caller at "auth/sso" with the identity that the HTTP listener has already
 * established, through Basic or integrated Windows authentication. AuthenticationSelector chooses
 * which listener schemes to offer from the enabled identity sources of the zone that matches the
 * request host. SupportedAuthentication checks the actual login method against that same
 * selection. HandleRequest takes one of two paths. With an empty body it builds a default request
 * from the identity and replies with only the session id. With a JSON body it uses the posted
 * fields, sets the session cookie and replies with the full authorize response.
 */
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.WebServer;
using System;
using System.Linq;

namespace Galdezo.Server.Auth
{
    public class SSO : BLL.RequestHandler
    {
        public override bool SupportAuthentication => true;

        /// <summary>
        /// Runs under the system environment scope and resolves the zone from the request host. An
        /// unknown host gets Anonymous. Each enabled identity source adds Basic for the HTTP method
        /// and IntegratedWindowsAuthentication for NTLM. For example, one enabled source with HTTP
        /// and NTLM plus a disabled one with HTTP yields Basic|IntegratedWindowsAuthentication. If
        /// nothing is added, the result falls back to Anonymous.
        /// </summary>
        public override System.Net.AuthenticationSchemes AuthenticationSelector(HttpRequest httpRequest)
        {
            System.Net.AuthenticationSchemes schemes = System.Net.AuthenticationSchemes.None;

            using (new EnvironmentScope(EnvironmentContext.System))
            {
                Zone zone = Database.System.Zones.Resolve(httpRequest.Url?.Host);

                if (zone == null)
                {
                    return System.Net.AuthenticationSchemes.Anonymous;
                }
                foreach (IdentitySource identitySource in zone.IdentitySources.List())
                {
                    if (identitySource.Enabled)
                    {
                        if (identitySource.Methods.Contains(AuthenticationMethod.HTTP))
                        {
                            schemes |= System.Net.AuthenticationSchemes.Basic;
                        }
                        if (identitySource.Methods.Contains(AuthenticationMethod.NTLM))
                        {
                            schemes |= System.Net.AuthenticationSchemes.IntegratedWindowsAuthentication;
                        }
                    }
                }

                return schemes == System.Net.AuthenticationSchemes.None ? System.Net.AuthenticationSchemes.Anonymous : schemes;
            }
        }

        /// <summary>
        /// Recomputes the schemes from the request host, not from the handler's context zone, and
        /// tests the flag for the given method. Any method other than NTLM or HTTP gives false. So
        /// does an Anonymous result, because it carries neither flag.
        /// </summary>
        private bool SupportedAuthentication(HttpRequest httpApiRequest, AuthenticationMethod authenticationMethod)
        {
            System.Net.AuthenticationSchemes schemes = AuthenticationSelector(httpApiRequest);

            switch (authenticationMethod)
            {
                case AuthenticationMethod.NTLM:
                    return schemes.HasFlag(System.Net.AuthenticationSchemes.IntegratedWindowsAuthentication);
                case AuthenticationMethod.HTTP:
                    return schemes.HasFlag(System.Net.AuthenticationSchemes.Basic);
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Registers the "auth/sso" route and turns on SessionCookie for this handler.
        /// </summary>
        public SSO()
            : base("auth/sso")
        {
            SessionCookie = true;
        }

        protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
        {
            HttpRequest httpRequest = httpContext.Request;
            HttpResponse httpResponse = httpContext.Response;

            string username = null;
            string password = null;

            try
            {
                // When the CORS check declines the request, the method simply returns and the
                // finally block still closes the response.
                if (!HandleAuthCorsRequest(httpContext, context, "POST", "GET"))
                {
                    return;
                }

                if (httpRequest.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    httpResponse.StatusCode = System.Net.HttpStatusCode.OK;
                    return;
                }

                // GET passes the CORS check but is rejected here; the outer catch turns this into
                // a 500 OAuth2Error.
                if (httpRequest.Method != "POST")
                {
                    throw new OAuth2InvalidRequestException(StringDecoder.DecryptText("", 59418));
                }

                using (new EnvironmentScope(EnvironmentContext.System))
                {
                    // The zone comes from the handler context here, while the scheme checks
                    // resolve it from the host.
                    Zone zone = context?.Zone;

                    if (zone == null)
                    {
                        throw new OAuth2Exception("unknown_host", StringDecoder.DecryptText("", 58934));
                    }

                    Request fields = null;
                    User user = null;
                    AuthorizeResponse authorizeResponse = null;
                    AuthenticationMethod method;

                    try
                    {
                        // An empty body raises JsonEmptyStreamException, which selects the
                        // identity-only path below.
                        fields = JsonSerializer.FromStream<Request>(httpRequest.InputStream);
                    }
                    catch (JsonEmptyStreamException)
                    {
                        try
                        {
                            username = httpContext.Identity.Name;

                            var requestBasicIdentity = httpContext.Identity as System.Net.HttpListenerBasicIdentity;
                            // A Basic identity yields its password, or "" when that is null. Any
                            // other identity yields null, and null is what selects NTLM on the
                            // next line.
                            password = requestBasicIdentity != null ? requestBasicIdentity.Password ?? "" : null;

                            method = password == null ? AuthenticationMethod.NTLM : AuthenticationMethod.HTTP;

                            if (!SupportedAuthentication(httpRequest, method))
                            {
                                // An unsupported method ends with a bare 400 and no JSON body.
                                httpResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                                return;
                            }

                            // Builds a synthetic authorize request. Its scope, redirect URI and
                            // response type are fixed, the client id is
                            // AuthorizationFlow.BaseGuid, and the source URI is taken from a
                            // query-string parameter.
                            fields = new Request()
                            {
                                username = username,
                                scope = StringDecoder.DecryptText("", 58621),
                                state = null,
                                redirectUri = StringDecoder.DecryptText("", 58924),
                                sourceUri = httpRequest.QueryString[StringDecoder.DecryptText("", 57515)],
                                responseType = StringDecoder.DecryptText("", 58512),
                                clientId = AuthorizationFlow.BaseGuid.ToString(),
                                nonce = null
                            };

                            user = zone.IdentitySources.Authenticate(method, username, password, true);

                            authorizeResponse = AuthorizationFlow.BuildAuthorizeResponse(httpContext, context, fields, zone, user, null, username, password, true);

                            // Only the session id is returned. Unlike the JSON-body path, this
                            // path makes no SetCookie call.
                            var ssoResponse = new Galdezo.API.Server.V2.Auth.SSOResponse();
                            ssoResponse.sessionId = authorizeResponse.sessionId;

                            httpResponse.ContentType = "application/json; charset=utf-8";
                            httpResponse.StatusCode = System.Net.HttpStatusCode.OK;
                            JsonSerializer.ToStream(ssoResponse, httpResponse.OutputStream);
                        }
                        catch (Exception authException)
                        {
                            // Failures on this path are written as a ResponseFault with status 200
                            // instead of reaching the outer 500 handler.
                            var responseFault = new Galdezo.API.Server.V2.ResponseFault(authException);
                            httpResponse.ContentType = "application/json; charset=utf-8";
                            httpResponse.StatusCode = System.Net.HttpStatusCode.OK;
                            JsonSerializer.ToStream(responseFault, httpResponse.OutputStream);
                        }
                        // Returning here skips the JSON-body path; the finally block closes the
                        // response.
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(fields.responseType))
                    {
                        throw new OAuth2MissingParameterException("response_type");
                    }
                    if (httpContext.Identity == null)
                    {
                        throw new OAuth2Exception("missing_request_identity", StringDecoder.DecryptText("", 57952));
                    }

                    if (httpContext.Identity.Name.IndexOf('\\') == -1)
                    {
                        username = !string.IsNullOrWhiteSpace(fields.username) && fields.username.EndsWith("\\") ? fields.username + httpContext.Identity.Name : httpContext.Identity.Name;
                    }
                    else
                    {
                        username = httpContext.Identity.Name;
                    }

                    var basicIdentity = httpContext.Identity as System.Net.HttpListenerBasicIdentity;
                    password = basicIdentity != null ? basicIdentity.Password ?? "" : null;

                    method = password == null ? AuthenticationMethod.NTLM : AuthenticationMethod.HTTP;

                    if (!SupportedAuthentication(httpRequest, method))
                    {
                        httpResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                        return;
                    }

                    user = zone.IdentitySources.Authenticate(method, username, password, true);

                    authorizeResponse = AuthorizationFlow.BuildAuthorizeResponse(httpContext, context, fields, zone, user, null, username, password, true);

                    // The cookie is set only when the flow produced a non-empty session id.
                    if (!authorizeResponse.sessionId.Equals(Guid.Empty))
                    {
                        SessionHelper.SetCookie(authorizeResponse.sessionId, httpContext);
                    }

                    httpResponse.ContentType = "application/json; charset=utf-8";
                    JsonSerializer.ToStream(authorizeResponse, httpResponse.OutputStream);
                }
            }
            catch (Exception ex)
            {
                // Any exception on the main path becomes an OAuth2Error with status 500.
                var oauth2Error = new OAuth2Error(ex);
                httpResponse.ContentType = "application/json; charset=utf-8";
                httpResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                JsonSerializer.ToStream(oauth2Error, httpResponse.OutputStream);
            }
            finally
            {
                // Close errors are swallowed so that they cannot escape the finally block.
                try
                {
                    httpResponse.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Posted body for the SSO call: the usual authorize fields plus a username that the JSON
        /// binding requires, with only marked members serialized.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        internal class Request : AuthorizeRequest
        {
            [JsonProperty(Required = true)]
            public string username;

            public Request()
                : base()
            {
            }
        }
    }
}
