using System;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The state of a resource compared to the package made from it.
    /// </summary>
    public enum ResourceSyncType
    {
        Unchanged,
        Updated,
        New,
        Removed
    }

    /// <summary>
    /// A change between a package and the resource it was made from.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public sealed class ResourceSync
    {
        /// <summary>
        /// Gets the identifier of the package, or <see cref="Guid.Empty"/> for a new resource.
        /// </summary>
        [JsonProperty]
        public Guid PackageID { get; private set; }

        /// <summary>
        /// Gets the kind of change.
        /// </summary>
        [JsonProperty]
        public ResourceSyncType Type { get; private set; }

        /// <summary>
        /// Gets the resource, or null if it was removed.
        /// </summary>
        [JsonProperty]
        public Resource Resource { get; private set; }

        private ResourceSync()
        {
        }

        public ResourceSync(Guid packageId, ResourceSyncType type, Resource resource = null)
        {
            PackageID = packageId;
            Type = type;
            Resource = resource;
        }
    }
}
