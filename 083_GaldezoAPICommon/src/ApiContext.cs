/*
 * Holds the zone URI for an API call, written to JSON under the key zoneUri.
 */
using Galdezo.Json;

namespace Galdezo.API.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ApiContext
    {
        [JsonProperty(Name = "zoneUri")]
        public string ZoneURI { get; set; }

        public ApiContext(string uri)
        {
            ZoneURI = uri;
        }
    }
}
