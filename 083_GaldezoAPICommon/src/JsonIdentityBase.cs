/*
 * Base for JSON identities. Unlike JsonEntityBase, the id is a string and the type is the
 * IdentityType enum, with a display name and an optional identity source Guid added.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class JsonIdentityBase
    {
        [JsonProperty(Name = "id")]
        public string ID { get; protected set; }

        [JsonProperty(Name = "type")]
        public IdentityType Type { get; protected set; }

        [JsonProperty(Name = "name")]
        public string Name { get; protected set; }

        [JsonProperty(Name = "displayName")]
        public string DisplayName { get; protected set; }

        /// <summary>
        /// Nullable, so an identity may have no source.
        /// </summary>
        [JsonProperty(Name = "identitySourceId")]
        public Guid? IdentitySourceID { get; protected set; }
    }
}
