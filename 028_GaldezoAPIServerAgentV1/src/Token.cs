/*
 * Groups the token strings and an integer ExpiresIn; it has no JsonObject attribute and no
 * JsonProperty names, so wire names follow the serializer's default.
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
    public class Token
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public string TokenType { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public string RefreshToken { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public string AccessToken { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public string ContentToken { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public int ExpiresIn { get; set; }
    }
}
