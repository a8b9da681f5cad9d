/*
 * Defines a reference to an entity by identifier, type and optional name, and a ContentRef subtype
 * that adds a file name, a hash and a size. The JsonDerivedType attribute registers ContentRef
 * under the name ContentRef.
 */
using System;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization.OptOut)]
    [JsonDerivedType(typeof(ContentRef), nameof(ContentRef))]
    public class EntityRef
    {
        public EntityRef()
	    {
	    }

        public Guid ID { get; set; }
        public int Type { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string Name { get; set; }
    }

    [JsonObject(MemberSerialization.OptOut)]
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
