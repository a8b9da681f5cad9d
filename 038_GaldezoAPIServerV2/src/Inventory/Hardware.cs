/*
 * JSON shape of the hardware entry in an inventory record: manufacturer and model strings under
 * lower-case keys.
 */
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Inventory
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Hardware
    {
        [JsonProperty(Name = "manufacturer")]
        public string Manufacturer { get; set; }
        [JsonProperty(Name = "model")]
        public string Model { get; set; }
    }
}
