/*
 * Lists a zone's identity sources at "/sources". After the CORS check and an OPTIONS
 * short-circuit, it walks the zone's sources under the system context. Each usable source is
 * written as JSON with its id, icon path, names, description, hidden flag and lowercase method
 * names. Disabled sources and sources with no authentication methods are left out. Any exception,
 * including a missing zone, becomes an OAuth2 error with status 500, and the response is closed in
 * every case.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.OAuth2;

namespace Galdezo.Server.Auth
{
    /// <summary>
    /// Handle <see cref="Sources"/> requests.
    /// </summary>
    public class Sources : BLL.RequestHandler
    {
        /// <summary>
        /// Creates a new <see cref="Sources"/> request handler.
        /// </summary>
        public Sources() : base("/sources")
        {
        }

        /// <summary>
        /// Handles the request.
        /// </summary>
        /// <param name="httpContext">Current HttpContext instance.</param>
        /// <param name="context">Request context.</param>
        protected override void HandleRequest(WebServer.HttpContext httpContext, BLL.EnvironmentContext context)
        {
            WebServer.HttpRequest request = httpContext.Request;
            WebServer.HttpResponse response = httpContext.Response;

            try
            {
                // Returning false from the CORS check ends the request; the finally block still
                // closes the response.
                if (!HandleAuthCorsRequest(httpContext, context, StringDecoder.DecryptText("", 63591), StringDecoder.DecryptText("", 62952)))
                    return;

                // OPTIONS requests get a bare OK before the zone is checked.
                if (request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = HttpStatusCode.OK;
                    return;
                }

                List<ItemResponse> resp = new List<ItemResponse>(4);

                using (new BLL.EnvironmentScope(BLL.EnvironmentContext.System))
                {
                    // Thrown as an OAuth2Exception so the catch writes an invalid_request error
                    // with status 500.
                    if (context?.Zone is null)
                        throw new OAuth2Exception("invalid_request", "Zone not found");

                    foreach (BLL.IdentitySource idSource in context.Zone.IdentitySources.List(CacheBehavior.Valid, CacheAccess.Read))
                    {
                        if (!idSource.Enabled)
                            continue;

                        List<string> methods = new List<string>();

                        foreach (BLL.AuthenticationMethod method in idSource.Methods)
                        {
                            // Each method is sent as its string form lowercased, so a method whose
                            // ToString is "Password" appears as "password".
                            methods.Add(method.ToString().ToLower());
                        }

                        // An enabled source that offers no methods is still omitted.
                        if (methods.Count == 0)
                            continue;

                        BLL.Content icon = idSource.Icon;

                        // The icon becomes "/downloadcontent/" plus the content ID, or null when
                        // there is no icon; a null, empty or whitespace display name falls back to
                        // Name.
                        resp.Add(new ItemResponse {
                            id = idSource.ID,
                            icon = icon is object ? "/downloadcontent/" + icon.ID.ToString() : null,
                            name = idSource.Name,
                            displayName = string.IsNullOrWhiteSpace(idSource.DisplayName) ? idSource.Name : idSource.DisplayName,
                            description = idSource.Description,
                            hidden = idSource.Hidden,
                            methods = methods
                        });
                    }
                }

                response.ContentType = StringDecoder.DecryptText("", 59831);
                // Success keeps the response's existing status; only the error path sets one.
                JsonSerializer.ToStream(new Response { value = resp }, response.OutputStream);
            }
            catch (Exception ex)
            {
                // The exception is wrapped as an OAuth2 error and written with status 500.
                OAuth2Error error = new OAuth2Error(ex);
                response.ContentType = StringDecoder.DecryptText("", 59831);
                response.StatusCode = HttpStatusCode.InternalServerError;
                JsonSerializer.ToStream(error, response.OutputStream);
            }
            finally
            {
                // A failure while closing is swallowed so it cannot replace the body already
                // written.
                try
                {
                    response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// One source entry; only JsonProperty fields are serialized, and id is written from a
        /// Guid.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class ItemResponse
        {
            [JsonProperty]
            public Guid id;

            [JsonProperty]
            public string icon;

            [JsonProperty]
            public string name;

            [JsonProperty]
            public string displayName;

            [JsonProperty]
            public string description;

            [JsonProperty]
            public bool hidden;

            [JsonProperty]
            public IEnumerable<string> methods;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class Response
        {
            [JsonProperty]
            public IEnumerable<ItemResponse> value;
        }
    }
}
