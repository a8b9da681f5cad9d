using System;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization.Default)]
    [JsonDerivedType(typeof(ContentRef), nameof(ContentRef))]
    public class EntityRef
    {
        public EntityRef()
	    {
	    }

        public Guid ID { get; set; }
        public int Type { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        public string Name { get; set; }
    }

    [JsonObject(MemberSerialization.Default)]
    public sealed class ContentRef : EntityRef
    {
        public ContentRef()
	    {
	    }

        public string FileName { get; set; }
        public byte[] Hash { get; set; }
        public long Size { get; set; }
    }
}
