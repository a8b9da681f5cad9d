/*
 * Keeps the licenses of one zone as a set, loading them through the data layer and a static entity
 * cache, and filtering them by the caller's authorization. Instance passes the parent Guid and a
 * factory that uses the private constructor to Singleton. Add stamps the parent zone onto a new
 * license before committing it. GetById looks a license up without regard to its zone, while Get
 * returns only licenses whose zone matches the parent. GetAll and GetActualLicense build on List,
 * so they see only licenses listed under this zone that pass the List check.
 */
namespace Galdezo.Server.BLL
{
    using global::System;
    using global::System.Collections.Generic;
    using Galdezo.Common;
    using DAL = Galdezo.Server.DAL;

    public class Licenses : EntitySet<Guid, License>
    {
        #region Instances
        internal static Licenses Instance(Guid parent) => Singleton<Guid, Licenses>.Instance(parent, c => new Licenses(c));
        #endregion

        #region Parent
        /// <summary>
        /// The zone is loaded with the elevated form of the current context, so the caller's own
        /// rights do not limit this lookup.
        /// </summary>
        protected override IEntity Parent { get { return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, _parent); } }
        #endregion

        #region Constructors
        private Licenses(Guid parent)
        {
            _parent = parent;
        }
        #endregion

        #region Operations

        public override void Add(EnvironmentContext context, License entity)
        {
            // Guid.Empty marks an unassigned license; a license that already names a zone is
            // rejected rather than reassigned.
            if (entity.LicenseZone != Guid.Empty)
                throw new ArgumentException(CommonTerms.Parent);

            // The zone is set before Commit so that the stored record belongs to this set's
            // parent.
            entity.LicenseZone = _parent;
            entity.Commit(context);
        }
        #endregion

        #region Access
        /// <summary>
        /// Gets a specific license based on its ID and verifies if the context has access to the license.
        /// </summary>
        /// <param name="context">Context supplied by the API</param>
        /// <param name="id">id of the license</param>
        /// <param name="behavior">Cache behavior</param>
        /// <param name="access">Cache access</param>
        /// <returns>The license</returns>
        internal static License GetById(EnvironmentContext context, Guid id, Cache.CacheBehavior behavior, Cache.CacheAccess access)
        {
            // A missing record gives null, while a record the caller may not read throws, so
            // callers can tell absent from denied.
            if (_cache.Get(DAL.Licenses.Get(id, behavior, access)) is var license && license != null)
            {
                if (license.Authorized(context, Properties.Resources.Read))
                    return license;
                else
                    throw new Rest.RestAccessDeniedException();
            }

            return null;
        }

        public override License Get(EnvironmentContext context, Guid id, Cache.CacheBehavior behavior, Cache.CacheAccess access)
        {
            // Unlike GetById, a license from another zone is treated as absent and gives null, not
            // an access error.
            if (_cache.Get(DAL.Licenses.Get(id, behavior, access)) is var l && l != null && l.LicenseZone.Equals(_parent))
            {
                if (l.Authorized(context, Properties.Resources.Read))
                    return l;
                else
                    throw new Rest.RestAccessDeniedException();
            }

            return null;
        }

        public override IEnumerable<License> List(EnvironmentContext context, Cache.CacheBehavior behavior = Cache.CacheBehavior.Default, Cache.CacheAccess access = Cache.CacheAccess.Read)
        {
            // Filtering uses the List permission, not Read, so a license may be listed without
            // being readable through Get.
            foreach (var l in Authorized(context, Properties.Resources.List, _cache.List(DAL.Licenses.List(_parent, behavior, access))))
                yield return l;
        }

        internal IEnumerable<License> GetAll(EnvironmentContext context, IEnumerable<Guid> ids, Cache.CacheBehavior behavior = Cache.CacheBehavior.Default, Cache.CacheAccess access = Cache.CacheAccess.Read)
        {
            // The set drops duplicate ids and gives fast lookups. Empty ids skip listing
            // altogether. Results follow List order, not the order of ids, and ids that are not
            // listed in this zone are dropped without error.
            var h = new HashSet<Guid>(ids);

            if(h.Count > 0)
                foreach (var l in List(context, behavior, access))
                    if (h.Contains(l.ID))
                        yield return l;
        }

        /// <summary>
        /// Gets the first license of a specific license package that has an actual price (not null or whitespace)
        /// </summary>
        /// <param name="context">Environment context of the operation</param>
        /// <param name="id">Id of the license package</param>
        /// <param name="behavior">Cache behavior</param>
        /// <returns>The license object</returns>
        internal License GetActualLicense(EnvironmentContext context, Guid id, Cache.CacheBehavior behavior)
        {
            // The elevated context keeps the caller's rights from hiding package licenses. The
            // first listed license with a non-blank Cost wins: with A (Cost "") and B (Cost "10"),
            // B is returned.
            foreach (var l in GetAll(context.Elevated, global::System.Linq.Enumerable.Select(DAL.LicensePackages.ListLicenses(id, behavior), x => x.ID), behavior, Cache.CacheAccess.ReadWrite))
                if (!String.IsNullOrWhiteSpace(l.Cost))
                    return l;

            return null;
        }
        #endregion

        #region Fields
        private readonly Guid _parent;

        /// <summary>
        /// Static, so one cache is shared by the Licenses sets of all zones.
        /// </summary>
        private static readonly EntityCache<Guid, DAL.License, License> _cache = new EntityCache<Guid, DAL.License, License>(14400, 256);
        #endregion
    }
}
