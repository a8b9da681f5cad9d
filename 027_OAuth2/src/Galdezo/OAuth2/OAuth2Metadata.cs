using Galdezo.Json;
using System;
using System.IO;
using System.Net.Http;

namespace Galdezo.OAuth2
{
    /// <summary>
    /// The metadata an authorization server publishes about itself (RFC 8414).
    /// </summary>
    [JsonObject]
    public sealed class OAuth2Metadata
    {
        [JsonProperty(Name = "issuer")]
        public String Issuer;

        [JsonProperty(Name = "authorization_endpoint")]
        public String AuthorizationEndpoint;

        [JsonProperty(Name = "token_endpoint")]
        public String TokenEndpoint;

        [JsonProperty(Name = "jwks_uri")]
        public String JwksUri;

        public static OAuth2Metadata CreateFromUrl(String url)
        {
            using (var client = new HttpClient())
            using (Stream stream = client.GetStreamAsync(url).GetAwaiter().GetResult())
            {
                return JsonSerializer.FromStream<OAuth2Metadata>(stream);
            }
        }
    }
}
