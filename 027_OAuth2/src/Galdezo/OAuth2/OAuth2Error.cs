/*
 * Maps an OAuth 2.0 error response body to and from JSON, and converts exceptions into that shape;
 * OAuth2Client reads it when a token request fails.
 */
using Galdezo.Json;
using System;

namespace Galdezo.OAuth2
{
    [JsonObject]
    public sealed class OAuth2Error
    {
        [JsonProperty]
        public String error;

        [JsonProperty(Name = "error_description")]
        public String description;

        [JsonProperty(Name="error_trace", Ignore = IgnoreCondition.WhenWriting)]
        public String trace;

        internal OAuth2Error()
        {

        }

        /// <summary>
        /// Keeps the code and description of an OAuth2Exception, and reports any other exception as
        /// invalid_request with its message.
        /// </summary>
        public OAuth2Error(Exception ex)
        {
            if(ex is OAuth2Exception oauth)
            {
                error = oauth.Code;
                description = oauth.Description;
                return;
            }

            error = "invalid_request";
            description = ex.Message;
        }

        public OAuth2Error(OAuth2Exception ex)
        {
            error = ex.Code;
            description = ex.Description;
        }
    }
}
