using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Manages the DeviceCollections in a <see cref="Zone"/>.
    /// </summary>
    public class DeviceCollections : EntitySet<Guid, DeviceCollection>
    {
        /// <summary>
        /// The ID of the zone containing this device collections.
        /// </summary>
        private readonly Guid zone;

        /// <summary>
        /// The universal device collection of this zone.
        /// </summary>
        private readonly Galdezo.Server.DAL.DeviceCollection universalDeviceCollection;

        /// <inheritdoc />
        /// <summary>
        /// Gets the <see cref="P:Galdezo.Server.BLL.DeviceCollections.Zone" /> this <see cref="T:Galdezo.Server.BLL.DeviceCollections" /> belongs to.
        /// </summary>
        /// <value>The Zone managed by this entity set.</value>
        protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, zone);

        /// <summary>
        /// The device collections cache for the universal device collection.
        /// </summary>
        private readonly EntityCache<Guid, Galdezo.Server.DAL.DeviceCollection, DeviceCollection> deviceCollections = new EntityCache<Guid, Galdezo.Server.DAL.DeviceCollection, DeviceCollection>(14400, 4);


        /// <summary>
        /// The cache for the device collections.
        /// </summary>
        private static readonly EntityCache<Guid, Galdezo.Server.DAL.DeviceCollection, DeviceCollection> cache = new EntityCache<Guid, Galdezo.Server.DAL.DeviceCollection, DeviceCollection>(14400, 256);

        /// <summary>
        /// The ID of the universal device collection.
        /// </summary>
        internal static readonly Guid UniversalDeviceCollection = Guid.Parse("7EF33BC6-A352-4CC1-AD0A-6A1C75F417EC");

        /// <summary>
        /// The name of the universal device collection, which no other collection may take.
        /// </summary>
        internal const string UniversalDeviceCollectionName = "Universal Device Collection";

        /// <summary>
        /// Gets (or creates) the device collections of the specified zone.
        /// </summary>
        /// <param name="zone">ID of the zone.</param>
        /// <returns>The device collections of the zone.</returns>
        internal static DeviceCollections Container(Guid zone) => Singleton<Guid, DeviceCollections>.Instance(zone, z => new DeviceCollections(z));

        private DeviceCollections(Guid zone)
        {
            this.zone = zone;
            universalDeviceCollection = new Galdezo.Server.DAL.DeviceCollection(UniversalDeviceCollection)
            {
                Name = UniversalDeviceCollectionName,
                Parent = zone
            };
        }

        /// <inheritdoc />
        /// <summary>
        /// Adds the specified device collection to the zone.
        /// </summary>
        /// <param name="context">Environment context containing the user requesting to add the device collection.</param>
        /// <param name="entity">Entity to be added.</param>
        public override void Add(EnvironmentContext context, DeviceCollection entity)
        {
            // Check if the device context has not been set.
            if (entity.ParentID == Guid.Empty)
            {
                // Set the device context.
                entity.ParentID = zone;
            }
            else if (!entity.ParentID.Equals(Guid.Empty))
            {
                // A device collection that already belongs to a zone cannot be reassigned.
                throw new ArgumentException($"Not allowed to assign new device zone to device.", nameof(entity));
            }

            // Commit the device to the database.
            entity.Commit(context);
        }

        /// <summary>
        /// Gets the device collection from the specified id.
        /// </summary>
        /// <param name="context">environment context under which the device collection will be retrieved.</param>
        /// <param name="id">Id of the device collection to retrieve.</param>
        /// <returns>Device collection with specified id, or null if it doesn't exist.</returns>
        /// <exception cref="RestAccessDeniedException">The specified user is not allowed to access the device collection.</exception>
        internal static DeviceCollection GetAny(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var owner = cache.Get(Galdezo.Server.DAL.DeviceCollections.Get(id, behavior, access));
            if (owner == null) return null;
            if (!owner.Authorized(context, "Admin.Read")) throw new RestAccessDeniedException();
            return owner;
        }

        /// <inheritdoc />
        /// <summary>
        /// Gets the device collection from the specified id.
        /// </summary>
        /// <param name="context">environment context under which the device collection will be retrieved.</param>
        /// <param name="id">Id of the device collection to retrieve.</param>
        /// <returns>Device collection with specified id, or null if it doesn't exist.</returns>
        /// <exception cref="RestAccessDeniedException">The specified user is not allowed to access the device collection.</exception>
        public override DeviceCollection Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            DeviceCollection group;
            if (id.Equals(universalDeviceCollection.ID))
                group = deviceCollections.Get(universalDeviceCollection);
            else group = cache.Get(Galdezo.Server.DAL.DeviceCollections.Get(id, behavior, access));
            if (group == null || !group.ParentID.Equals(zone)) return null;
            if (!group.Authorized(context, "Admin.Read")) throw new RestAccessDeniedException();
            return group;
        }

        /// <summary>
        /// Gets a device collection by name under this zone.
        /// </summary>
        /// <param name="name">Name of the device collection to retrieve.</param>
        /// <param name="behavior">caching behavior for the device collection</param>
        /// <param name="access">cache access</param>
        /// <returns>Device collection representing the device collection, or null if it doesn't exist.</returns>
        /// <exception cref="RestAccessDeniedException">If the current user is not allowed to access the device collection.</exception>
        public DeviceCollection Get(string name, CacheBehavior behavior, CacheAccess access)
        {
            return Get(EnvironmentContext.Current!, name, behavior, access);
        }
        
        /// <summary>
        /// Gets a device collection by name under this zone.
        /// </summary>
        /// <param name="context">environment context under which the device collection will be retrieved.</param>
        /// <param name="name">Name of the device collection to retrieve.</param>
        /// <param name="behavior">caching behavior for the device collection.</param>
        /// <param name="access">cache access</param>
        /// <returns>Device collection representing the device collection, or null if it doesn't exist.</returns>
        /// <exception cref="RestAccessDeniedException">If the current user is not allowed to access the device collection.</exception>
        public DeviceCollection Get(EnvironmentContext context, string name, CacheBehavior behavior, CacheAccess access)
        {
            DeviceCollection group;
            if (name.Equals(universalDeviceCollection.Name, StringComparison.OrdinalIgnoreCase))
                group = deviceCollections.Get(universalDeviceCollection);
            else group = cache.Get(Galdezo.Server.DAL.DeviceCollections.Get(zone, name, behavior, access));
            if (group == null) return null;
            if (!group.Authorized(context, "Admin.Read")) throw new RestAccessDeniedException();
            return group;
        }

        /// <inheritdoc />
        /// <summary>
        /// Lists the zone device collections that the current user is allowed to access.
        /// </summary>
        /// <param name="context">environment context under which the device collections will be listed.</param>
        /// <param name="behavior">caching behavior for the device collection</param>
        /// <param name="access">cache access</param>
        /// <returns>Enumerable object providing access to the device collections.</returns>
        public override IEnumerable<DeviceCollection> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            var collection = Galdezo.Server.DAL.DeviceCollections.List(zone, behavior, access);
            foreach (var collect in Authorized(context, "Admin.Read", cache.List(collection)))
                yield return collect;
            var result = deviceCollections.Get(universalDeviceCollection);
            if (result.Authorized(context, "Admin.Read")) yield return result;
        }

        /// <summary>
        /// Lists device collections from the specified id's.
        /// </summary>
        /// <param name="context">environment context under which the device collections will be listed.</param>
        /// <param name="ids">Enumerable object containing all the ids to retrieve the device collections for.</param>
        /// <param name="behavior">caching behavior for the device collections</param>
        /// <param name="access">cache access</param>
        /// <returns>Device collections with the specified id's in no specific order.</returns>
        internal IEnumerable<DeviceCollection> List(EnvironmentContext context, IEnumerable<Guid> ids, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            var hash = new HashSet<Guid>(ids);
            if (hash.Count == 0) yield break;

            foreach (var entity in List(context, behavior, access))
            {
                if (hash.Contains(entity.ID)) yield return entity;
            }
        }

        /// <summary>
        /// Returns an enumerable collection containing all device collection ids for devices inside a device collection.
        /// </summary>
        /// <param name="id">Id of the device collection, or <see cref="UniversalDeviceCollection"/> for the universal device set.</param>
        /// <param name="behavior">caching behavior for resolving the ids</param>
        /// <returns>Enumerable collection containing the device ids for all devices which are a member of this group.</returns>
        public static IEnumerable<Guid> Resolve(Guid id, CacheBehavior behavior = CacheBehavior.Default)
        {
            foreach (var dev in Galdezo.Server.DAL.DeviceCollectionMembers.Resolve(id, behavior)) yield return dev;
            yield return UniversalDeviceCollection;
        }
    }
}
