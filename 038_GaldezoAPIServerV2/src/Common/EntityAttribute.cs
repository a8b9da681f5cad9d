using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class EntityAttribute
    {
        [JsonProperty]
        public string name;
        [JsonProperty]
        public EntityAttributeType type;
        [JsonProperty]
        public Guid link;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Dictionary<string, object> data;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Dictionary<string, object> entity;
    }
}
