using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// Represents an item a connector offers, from which a package can be made.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Resource
    {
        /// <summary>
        /// Gets the identifier of the resource on the connector.
        /// </summary>
        [JsonProperty]
        public virtual string ID { get; protected set; }

        /// <summary>
        /// Gets or sets the icon of the resource.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public virtual byte[] Icon { get; set; }

        /// <summary>
        /// Gets or sets the name of the resource.
        /// </summary>
        [JsonProperty]
        public virtual string Name { get; set; }

        /// <summary>
        /// Gets or sets the type of the resource.
        /// </summary>
        [JsonProperty]
        public virtual string Type { get; set; }

        /// <summary>
        /// Gets or sets the state of the resource.
        /// </summary>
        [JsonProperty]
        public virtual ResourceState State { get; set; }

        /// <summary>
        /// Gets or sets the current version of the resource.
        /// </summary>
        [JsonProperty]
        public ResourceVersion Version { get; set; }

        /// <summary>
        /// Gets or sets the catalog information of the resource.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public ResourceCatalog Catalog { get; set; }

        /// <summary>
        /// Gets the additional properties of the resource.
        /// </summary>
        [JsonProperty]
        public Dictionary<string, object> Properties { get; private set; } = new Dictionary<string, object>();

        /// <summary>
        /// Gets or sets an additional property of the resource.
        /// </summary>
        public object this[string key]
        {
            get => Properties[key];
            set => Properties[key] = value;
        }

        protected Resource()
        {
        }

        public Resource(string id)
        {
            ID = id;
        }

        /// <summary>
        /// Creates a package from the resource.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings chosen for the package.</param>
        /// <returns>The package, or null if the resource makes none.</returns>
        public virtual Package Create(ConnectorContext context, IEnumerable<Setting> settings)
        {
            return null;
        }
    }
}
