/*
 * One identifier in an order or authorization, such as type dns with a domain name as its value.
 */
using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class OrderIdentifier
    {
        [JsonProperty]
        public string         type;

        [JsonProperty]
        public string         value;
    }
}
