using System;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// Represents an object that has a name.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class NamedEntity : Entity
    {
        /// <summary>
        /// The identifier of the haves on connector.
        /// </summary>
        [JsonProperty]
        public string ID { get; protected set; }

        /// <summary>
        /// Gets the name of the entity.
        /// </summary>
        [JsonProperty]
        public string Name { get; protected set; }

        protected NamedEntity()
        {
        }

        public NamedEntity(EntityType type, string name)
            : base(type)
        {
            Name = name;
        }

        public NamedEntity(EntityType type, string id, string name) : base(type)
        {
            ID = id;
            Name = name;
        }
    }

    /// <summary>
    /// Represents an object that references another object.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class EntityReference : Entity
    {
        /// <summary>
        /// The identifier of the haves on connector.
        /// </summary>
        [JsonProperty]
        public Guid ID { get; protected set; }

        protected EntityReference()
        {
        }

        public EntityReference(EntityType type, Guid id)
            : base(type)
        {
            ID = id;
        }
    }
}
