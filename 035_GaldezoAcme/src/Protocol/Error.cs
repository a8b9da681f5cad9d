/*
 * Maps an ACME problem document's type and human-readable detail.
 */
using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class Error
    {
        [JsonProperty]
        public string           type;

        [JsonProperty]
        public string           detail;
    }
}
