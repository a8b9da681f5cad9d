/*
 * Finds, lists and adds zones under one parent id, reading rows through DAL.Zones and mapping them
 * to Zone objects through a static cache. Lookups return null for a missing zone or one under
 * another parent, and they refresh the zone's license before returning it. Adding stamps this
 * set's parent on a zone that has none and commits it.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class Zones : EntitySet<Guid, Zone>
    {
        internal Zones(Guid parent)
        {
            _parent = parent;
        }

        private readonly Guid _parent;
        /// <summary>
        /// Static, so one cache serves the sets of every parent.
        /// </summary>
        private static readonly EntityCache<Guid, DAL.Zone, Zone> Cache = new EntityCache<Guid, DAL.Zone, Zone>(86400, 8);


        protected override IEntity Parent => Database.System;

        public override void Add(EnvironmentContext context, Zone entity)
        {
            // Only a zone with an empty parent is accepted, so a zone already placed anywhere,
            // even here, is rejected.
            if (!entity.Parent_.Equals(Guid.Empty))
            {
                throw new ArgumentException("Can not add zone as it does not belong to a child environment", nameof(entity));
            }

            // Set the parent.
            entity.Parent_ = _parent;

            // Commit.
            entity.Commit(context);
        }

        /// <summary>
        /// Unlike Get, there is no parent check, so a zone under any parent is found, though
        /// authorization still runs against the Get action.
        /// </summary>
        internal static Zone GetById(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            Zone zone = Cache.Get(DAL.Zones.Get(id, behavior, access));
            if (zone == null)
            {
                return null;
            }

            zone.License.Refresh();

            if (!zone.Authorized(context, nameof(Get)))
            {
                throw new RestAccessDeniedException();
            }

            return zone;
        }

        public override Zone Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            Zone zone = Cache.Get(DAL.Zones.Get(id, behavior, access));
            if (zone == null || !zone.Parent_.Equals(_parent))
            {
                return null;
            }

            zone.License.Refresh();
            if (!zone.Authorized(context, nameof(Get)))
            {
                throw new RestAccessDeniedException();
            }

            return zone;
        }

        /// <summary>
        /// Returns the primary zone only when it sits directly under the system entity, and no
        /// authorization check is made.
        /// </summary>
        public static Zone Primary(CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            Zone zone = Cache.Get(DAL.Zones.GetPrimary(behavior, access));
            if (zone == null || !zone.Parent_.Equals(Database.System.ID))
            {
                return null;
            }

            zone.License.Refresh();
            return zone;
        }

        /// <summary>
        /// With no context, there is no authorization check, and a host that resolves to another
        /// parent's zone gives null.
        /// </summary>
        public Zone Resolve(string virtualHost, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            Zone zone = Cache.Get(DAL.Zones.Resolve(virtualHost, behavior, access));
            if (zone == null || !zone.Parent_.Equals(_parent))
            {
                return null;
            }

            zone.License.Refresh();
            return zone;
        }

        public override IEnumerable<Zone> List(EnvironmentContext context, CacheBehavior behavior = default(CacheBehavior), CacheAccess access = CacheAccess.Default)
        {
            // The inherited Authorized helper filters the listed zones, and as an iterator nothing
            // is fetched until the result is enumerated.
            foreach (Zone value in Authorized(context, nameof(List), Cache.List(DAL.Zones.List(_parent, behavior, access))))
            {
                yield return value;
            }
        }
    }
}
