/*
 * Serves the provider's discovery metadata as JSON. HandleRequest first writes CORS headers and
 * answers an OPTIONS preflight with an empty 200. Otherwise it rejects the call when the
 * provider's RequestMetadata flag is false. If allowed, it builds a base URI from the request's
 * scheme and host plus the provider's relative base URL. GetMetadata fills a Response object with
 * endpoints built on that base and fixed capability lists, serializes it, and HandleRequest writes
 * the text to the output stream. MetadataStreamProvider separately wraps an in-memory stream as a
 * read-only, downloadable REST resource.
 */
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.WebServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;

namespace Galdezo.Server.IdentityProvider.OAuth2.EndPoints {
    public static class Configuration {
        [RestResource]
        public class MetadataStreamProvider : IRestEntity, IRestStreamProvider {
            private readonly MemoryStream stream;
            private readonly string contentType;
            /// <summary>
            /// Captured once in UTC when the instance is built, and reported as LastModified for as
            /// long as the instance lives.
            /// </summary>
            private readonly DateTime modified = DateTime.UtcNow;

            string IRestStreamProvider.ContentType => contentType;
            public string FileName { get; }
            DateTime IRestStreamProvider.LastModified => modified;
            /// <summary>
            /// Reports the full buffer length of the stream, independent of its current read
            /// position.
            /// </summary>
            long IRestStreamProvider.Length => stream.Length;
            bool IRestStreamProvider.AllowCompression => true;
            /// <summary>
            /// Responses may be compressed, but the entity asks that they not be cached.
            /// </summary>
            bool IRestStreamProvider.PreventCaching => true;

            string IRestEntity.ID => throw new NotSupportedException();

            /// <summary>
            /// All three arguments are required; a null for any of them throws
            /// ArgumentNullException naming that parameter. The stream reference itself is stored,
            /// so the caller's instance is what gets served.
            /// </summary>
            public MetadataStreamProvider(MemoryStream stream, string filename, string contentType) {
                this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
                FileName = filename ?? throw new ArgumentNullException(nameof(filename));
                this.contentType = contentType ?? throw new ArgumentNullException(nameof(contentType));
            }

            /// <summary>
            /// Hands back the same stream instance on every call; no position handling happens
            /// here.
            /// </summary>
            Stream IRestStreamProvider.GetStream(RestRequestContext request) {
                return stream;
            }

            bool IRestStreamProvider.IsInline(RestRequestContext request) {
                return false;
            }

            /// <summary>
            /// Yields an empty sequence, so the entity carries no annotations.
            /// </summary>
            IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request) {
                yield break;
            }

            void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity entity) {
                throw new NotSupportedException();
            }

            IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input) {
                throw new NotSupportedException();
            }

            void IRestEntity.Delete(RestRequestContext request) {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Field names are used as the JSON keys exactly as written. issuer, authorization_endpoint
        /// and response_types_supported are marked required, while the WhenNull fields are left out
        /// of the output whenever they are null.
        /// </summary>
        public class Response {
            [JsonProperty(Required = true)]
            public string issuer;
            [JsonProperty(Required = true)]
            public string authorization_endpoint;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string token_endpoint;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] scopes_supported;
            [JsonProperty(Required = true)]
            public string[] response_types_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] response_modes_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] grant_types_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] token_endpoint_auth_methods_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] token_endpoint_auth_signing_alg_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string service_documentation;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] ui_locales_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string op_policy_uri;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string op_tos_uri;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string revocation_endpoint;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] revocation_endpoint_auth_methods_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] revocation_endpoint_auth_signing_alg_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] introspection_endpoint;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] introspection_endpoint_auth_methods_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] introspection_endpoint_auth_signing_alg_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] code_challenge_methods_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string jwks_uri;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string registration_endpoint;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] acr_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] subject_types_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] id_token_signing_alg_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] id_token_encryption_alg_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] id_token_encryption_enc_values_supported;
            [JsonProperty(Required = false)]
            public string userinfo_endpoint;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] userinfo_signing_alg_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] userinfo_encryption_alg_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] userinfo_encryption_enc_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] request_object_signing_alg_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] request_object_encryption_alg_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] request_object_encryption_enc_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] display_values_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] claim_types_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] claims_supported;
            /// <summary>
            /// With IfDefaultValue, a false flag is omitted, so only flags set to true reach the
            /// JSON; GetMetadata sets none of these four, so none appear.
            /// </summary>
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool claims_parameter_supported;
            [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
            public string[] claims_locales_supported;
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool request_parameter_supported;
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool request_uri_parameter_supported;
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool require_request_uri_registration;
        }

        public static string GetMetadata(Zone zone, Provider server, string baseUri) {
            var response = new Response {
                issuer = baseUri,
                authorization_endpoint = baseUri + "/login",
                token_endpoint = baseUri + "/token",
                userinfo_endpoint = baseUri + "/userinfo",
                scopes_supported = new string[] { "openid" },
                response_types_supported = new string[] { "code", "code id_token", "token", "id_token", "id_token token", "session", "session id", "session id id_token" },
                grant_types_supported = new string[] { "password", "client_credentials" },
                token_endpoint_auth_methods_supported = new string[] { "client_secret_basic" },
                service_documentation = "https://developers.galdezo.com/",
                id_token_signing_alg_values_supported = new string[] { "RS256" },
                subject_types_supported = new string[] { "public" },
            };

            // Fields left unset stay null or false and are dropped by the per-field ignore rules
            // above.
            return JsonSerializer.ToString(response);
        }

        public static void HandleRequest(HttpContext httpContext, Zone zone, Provider server) {
            var request = httpContext.Request;
            var response = httpContext.Response;

            // The allowed origin below is computed from each request's Origin header, so caches
            // must key on Origin.
            response.Headers.Set("Vary", "Origin");
            response.Headers.Add("Access-Control-Allow-Origin", (string.IsNullOrEmpty(request.Headers["Origin"]) ? httpContext.Request.Url : new Uri(request.Headers["Origin"])).GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped));
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");

            // The preflight is answered before the RequestMetadata check, so OPTIONS gets 200 with
            // the CORS headers even when metadata is switched off.
            if (request.Method == "OPTIONS") {
                httpContext.Response.StatusCode = HttpStatusCode.OK;
                return;
            }

            // Raised after the CORS headers are already set, so the error response keeps them.
            if (server.RequestMetadata == false) {
                throw new OAuth2AccessDenied("SEC-OAUTH2-METADATA");
            }

            var metadata = GetMetadata(zone, server, httpContext.Request.Url?.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) + server.RelativeBaseUrl);

            // Must be set before the body is written to the output stream.
            httpContext.Response.ContentType = "application/javascript";

            // Disposing the StreamWriter flushes the text and also closes the response output
            // stream, so nothing can be written after this block.
            using (var writer = new StreamWriter(httpContext.Response.OutputStream)) {
                writer.Write(metadata);
            }
        }
    }
}
