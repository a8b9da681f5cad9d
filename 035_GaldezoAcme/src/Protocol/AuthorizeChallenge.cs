/*
 * Maps a JSON object holding a single keyAuthorization string.
 */
using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class AuthorizeChallenge
    {
        [JsonProperty]
        public string           keyAuthorization;
    }
}
