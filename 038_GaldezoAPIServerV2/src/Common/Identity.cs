using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Identity
    {
        [JsonProperty(Name = "id")]
        public string ID { get; set; }
        [JsonProperty(Name = "type")]
        public IdentityType Type { get; set; }
        [JsonProperty(Name = "name", Ignore = IgnoreCondition.WhenNull)]
        public string Name { get; set; }
        [JsonProperty(Name = "displayName", Ignore = IgnoreCondition.WhenNull)]
        public string DisplayName { get; set; }
        [JsonProperty(Name = "mail", Ignore = IgnoreCondition.WhenNull)]
        public string Mail { get; set; }
    }
}
