/*
 * Network details of an inventory record, serialized as four strings. The properties IP, Subnet,
 * MAC and FQDN map to lower-case JSON keys.
 */
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Inventory
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Network
    {
        [JsonProperty(Name = "ip")]
        public string IP { get; set; }
        [JsonProperty(Name = "subnet")]
        public string Subnet { get; set; }
        [JsonProperty(Name = "mac")]
        public string MAC { get; set; }
        [JsonProperty(Name = "fqdn")]
        public string FQDN { get; set; }
    }
}
