/*
 * A setting identified by a string ID whose value may be any object, or null.
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Setting
    {
        [JsonProperty(Name = "id")]
        public string ID { get; set; }

        [JsonProperty(Name = "value", Ignore = IgnoreCondition.WhenNull)]
        public object Value { get; set; }
    }
}
