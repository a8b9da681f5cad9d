/*
 * Exposes the device collections one device belongs to as an entity collection keyed by collection
 * ID. Membership is stored as DAL.DeviceCollectionMembers rows pairing Parent (collection ID) with
 * Device (device ID). Add and Remove write those rows directly. Get and List resolve the device's
 * collection IDs and then load the collections from the Zone found through the parent device.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class DeviceMemberships : EntityCollection<Guid, DeviceCollection>
    {

        #region Constructors

        /// <summary>
        /// Returns the single shared instance for the given device ID, which Singleton creates on
        /// the first request.
        /// </summary>
        internal static DeviceMemberships Get(Guid spaceID)
        {
            return Singleton<Guid, DeviceMemberships>.Instance(spaceID, id => new DeviceMemberships(id));
        }

        private DeviceMemberships(Guid device)
        {
            this.device = device;
        }

        #endregion

        #region Attributes

        private readonly Guid device;

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        #endregion

        #region Properties

        public override IEntity Parent => Entities.Get<Device>(device, CacheBehavior.Default, CacheAccess.Read);

        #endregion

        #region Methods

        /// <summary>
        /// Requires the "create" permission, checked through the parent device. A duplicate
        /// membership row comes back from the DAL as DalDuplicateException and is turned into a
        /// REST duplicate error; any other DalException propagates unchanged.
        /// </summary>
        public override void Add(EnvironmentContext context, DeviceCollection entity)
        {
            if (!Authorized(context, "create"))
                throw new RestAccessDeniedException();

            try
            {
                // Virtual collections are rejected before any row is written.
                if (entity.Virtual)
                    throw new RestBadRequestException("The administrator is a virtual collection. The collection will manage its members internally.");
                DAL.DeviceCollectionMembers.Add(new DeviceCollectionMember { Parent = entity.ID, Device = device });
            }
            catch (DalException ex)
            {
                if (ex is DalDuplicateException)
                    throw new RestDuplicateResourceException("This device collection is already a member of this device.");
                throw;
            }
        }

        public override DeviceCollection Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // Membership is confirmed from the resolved IDs first, and only then is the collection
            // loaded from the zone's Collections.
            Zone zone = Parent.Find<Zone>();
            foreach(Guid collectionID in DAL.DeviceCollectionMembers.Resolve(device, behavior))
            {
                if (collectionID.Equals(id))
                    return zone.Collections.Get(context, id, behavior, access);
            }
            // Null when the device is not a member of a collection with this ID, even if that
            // collection exists.
            return null;
        }

        public override IEnumerable<DeviceCollection> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return Parent.Find<Zone>().Collections.List(context, DAL.DeviceCollectionMembers.Resolve(device, behavior), behavior, access);
        }

        public override void Remove(EnvironmentContext context, DeviceCollection entity)
        {
            if (!Authorized(context, "delete"))
                throw new RestAccessDeniedException();

            if (entity.Virtual)
                throw new RestBadRequestException("The administrator is a virtual collection and cannot be removed.");
            // The row to delete is identified by the same collection/device pair that Add writes.
            DAL.DeviceCollectionMembers.Remove(new DeviceCollectionMember { Parent = entity.ID, Device = device });
        }

        #endregion

    }
}
