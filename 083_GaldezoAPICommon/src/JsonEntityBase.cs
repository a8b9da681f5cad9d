/*
 * Base for JSON entities with a Guid id, a free-text type and a name; the setters are protected,
 * so only derived types assign them.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class JsonEntityBase
    {
        [JsonProperty(Name = "id")]
        public Guid ID { get; protected set; }

        [JsonProperty(Name = "type")]
        public string Type { get; protected set; }

        [JsonProperty(Name = "name")]
        public string Name { get; protected set; }
    }
}
