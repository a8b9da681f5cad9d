/*
 * Starts a federated login at "auth/token/begin". A POSTed JSON body with username and
 * response_type is checked, and the zone is resolved from the request host. The identity sources
 * of that zone return an authorization URL, which is sent back in an AuthorizeResponse. The whole
 * posted request is packed into the "state" parameter through zone.Tokens.FederatedState, so it
 * travels with the redirect. Every error is written as a 500 OAuth2Error, and the response is
 * closed in the finally block.
 */
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.WebServer;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.Auth.Token
{
    public class Begin : BLL.RequestHandler
    {
        public Begin()
            : base("auth/token/begin")
        {
        }

        protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
        {
            HttpRequest httpRequest = httpContext.Request;
            HttpResponse httpResponse = httpContext.Response;

            try
            {
                // The CORS check allows OPTIONS and POST. Any method other than POST that gets
                // past it, OPTIONS included, then fails the check below and ends in the 500
                // handler.
                if (!HandleAuthCorsRequest(httpContext, context, "OPTIONS", "POST"))
                {
                    return;
                }
                if (httpRequest.Method != "POST")
                {
                    throw new OAuth2InvalidRequestException("POST required for method /auth/token");
                }

                using (new EnvironmentScope(EnvironmentContext.System))
                {
                    // The zone is resolved from the host here, not taken from the handler context.
                    Zone zone = Database.System.Zones.Resolve(httpRequest.Url.Host);

                    if (zone == null)
                    {
                        throw new OAuth2Exception("unknown_host", StringDecoder.DecryptText("", 57895));
                    }

                    // An empty or malformed body throws, and the outer catch turns that into a
                    // 500.
                    Request fields = JsonSerializer.FromStream<Request>(httpRequest.InputStream);

                    if (string.IsNullOrWhiteSpace(fields.username))
                    {
                        throw new OAuth2MissingParameterException("username");
                    }
                    if (string.IsNullOrWhiteSpace(fields.responseType))
                    {
                        throw new OAuth2MissingParameterException("response_type");
                    }

                    var parameters = new Dictionary<string, string>()
                    {
                        { "state", zone.Tokens.FederatedState((Dictionary<string, object>)JsonSerializer.ToObject(fields))}
                    };

                    // display and prompt are forwarded only when non-empty, so empty values never
                    // reach Authorize.
                    if (!string.IsNullOrEmpty(fields.display))
                    {
                        parameters["display"] = fields.display;
                    }
                    if (!string.IsNullOrEmpty(fields.prompt))
                    {
                        parameters["prompt"] = fields.prompt;
                    }

                    Uri url = zone.IdentitySources.Authorize(fields.username, parameters);

                    AuthorizeResponse response = new AuthorizeResponse();
                    // A null URL from Authorize produces a null url in the response instead of an
                    // exception.
                    response.url = url?.ToString();

                    httpResponse.ContentType = "application/json; charset=utf-8";

                    JsonSerializer.ToStream(response, httpResponse.OutputStream);
                }
            }
            catch (Exception ex)
            {
                var oauth2Error = new OAuth2Error(ex);
                httpResponse.ContentType = "application/json; charset=utf-8";
                httpResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                JsonSerializer.ToStream(oauth2Error, httpResponse.OutputStream);
            }
            finally
            {
                try
                {
                    httpResponse.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds a required username and an optional display, which is left out of the JSON when
        /// null.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        internal class Request : AuthorizeRequest
        {
            [JsonProperty(Required = true)]
            public string username;

            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string display;

            public Request()
                : base()
            {
            }
        }
    }
}
