using System;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Entity
    {
        [JsonProperty]
        public Guid id;
        [JsonProperty]
        public EntityType type;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string name;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Content : Entity
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string filename;
        [JsonProperty]
        public string hash;
        [JsonProperty]
        public long size;
    }
}
