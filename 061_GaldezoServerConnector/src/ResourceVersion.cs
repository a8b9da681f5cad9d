using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// Represents a version of a <see cref="Resource"/>.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ResourceVersion
    {
        /// <summary>
        /// Gets the identifier of the version; a different identifier means the resource changed.
        /// </summary>
        [JsonProperty]
        public virtual string ID { get; protected set; }

        /// <summary>
        /// Gets the identifier of the connector that produced the version, compared to
        /// <see cref="PackageSyncVersion.ConnectorID"/> when updates are looked for.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public virtual string ConnectorId { get; protected set; }

        /// <summary>
        /// Gets or sets the name of the version.
        /// </summary>
        [JsonProperty]
        public virtual string Name { get; set; }

        /// <summary>
        /// Gets or sets the date and time the version was created.
        /// </summary>
        [JsonProperty]
        public virtual DateTime? Created { get; set; }

        /// <summary>
        /// Gets the entities the version depends on.
        /// </summary>
        [JsonProperty]
        public List<Entity> Dependencies { get; private set; } = new List<Entity>();

        /// <summary>
        /// Gets the values the connector keeps with the version to make a package from it later.
        /// </summary>
        [JsonProperty]
        public Dictionary<string, object> Data { get; private set; } = new Dictionary<string, object>();

        protected ResourceVersion()
        {
        }

        public ResourceVersion(string id)
        {
            ID = id;
        }

        /// <summary>
        /// Gets the entitlements of the version.
        /// </summary>
        /// <param name="context">The context.</param>
        public virtual IEnumerable<Entitlement> Entitlements(ConnectorContext context)
        {
            return Array.Empty<Entitlement>();
        }

        /// <summary>
        /// Gets the options of the version, or null if it has none.
        /// </summary>
        /// <param name="context">The context.</param>
        public virtual OptionSet Options(ConnectorContext context)
        {
            return null;
        }
    }
}
