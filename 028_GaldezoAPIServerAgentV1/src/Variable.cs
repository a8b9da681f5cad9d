/*
 * A named variable whose ID maps to "Key" and whose value maps to "Value", capitalized unlike the
 * other wire names. It also has a sensitive flag, an optional path and an optional link to an
 * entity.
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Variable
    {
        [JsonProperty(Name = "Key")]
        public string ID { get; set; }

        [JsonProperty(Name = "Value", Ignore = IgnoreCondition.WhenNull)]
        public string Value { get; set; }

        [JsonProperty(Name = "sensitive", Ignore = IgnoreCondition.WhenEmpty)]
        public bool Sensitive { get; set; }

        [JsonProperty(Name = "path", Ignore = IgnoreCondition.WhenNull)]
        public string Path { get; set; }

        [JsonProperty(Name = "link", Ignore = IgnoreCondition.WhenNull)]
        public EntityRef Link { get; set; }
    }
}
