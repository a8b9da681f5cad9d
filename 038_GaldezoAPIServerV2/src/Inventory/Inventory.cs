/*
 * Top-level inventory record for JSON: a name plus Agent, Network, Hardware and Platform objects,
 * each written as a nested object under the lower-case key given in its attribute.
 */
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Inventory
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Inventory
    {
        [JsonProperty(Name = "name")]
        public string Name { get; set; }
        [JsonProperty(Name = "agent")]
        public Agent Agent { get; set; }
        [JsonProperty(Name = "network")]
        public Network Network { get; set; }
        [JsonProperty(Name = "hardware")]
        public Hardware Hardware { get; set; }
        [JsonProperty(Name = "platform")]
        public Platform Platform { get; set; }
    }
}
