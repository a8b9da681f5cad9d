/*
 * Serves one zone's packages: Instance hands back a single shared object per zone id, and every
 * lookup reads DAL records through one static cache before filtering them. A lookup returns null
 * when no record exists or the record fails the zone, archive or type filters. It throws
 * RestAccessDeniedException only after a record has passed those filters and the caller lacks the
 * permission that overload checks. The overloads differ in whether they check the zone and archive
 * state, which types they accept and which permission they require. The cleanup methods pass
 * straight through to the DAL.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class Packages : EntitySetArchive<Guid, Package>
    {
        private readonly Guid _zoneId;

        /// <summary>
        /// The cache is static, so all zone instances share it.
        /// </summary>
        private static readonly EntityCache<Guid, Galdezo.Server.DAL.Package, BLL.Package> _cache =
            new EntityCache<Guid, Galdezo.Server.DAL.Package, BLL.Package>(14400, 256);

        protected override IEntity Parent
        {
            // The zone is loaded through the current environment's Elevated context, or through
            // null when there is no current environment.
            get { return Entities.Get(EnvironmentContext.Current?.Elevated, _zoneId, default(CacheBehavior), CacheAccess.Read); }
        }

        internal static Packages Instance(Guid zoneId)
        {
            // The factory runs only when no instance exists yet for this zone id, which keeps the
            // constructor private.
            return Singleton<Guid, Packages>.Instance(zoneId, z => new Packages(z));
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<Tag> GetAvailableTags()
        {
            return Find<Zone>().Tags.List(EnvironmentContext.Current, default(CacheBehavior), default(CacheAccess));
        }

        private Packages(Guid zoneId)
        {
            _zoneId = zoneId;
        }

        public override void Add(EnvironmentContext context, Package entity)
        {
            // A new package must arrive without a parent. For example, a package whose parent is
            // Guid.Empty is given this zone's id and committed, while one with any other parent
            // throws ArgumentException.
            if (!entity.parent.Equals(Guid.Empty))
                throw new ArgumentException(Properties.Resources.CannotSpecifiedParent, "@_zoneId");

            entity.parent = _zoneId;
            entity.Commit(context);
        }

        /// <summary>
        /// This overload ignores both the zone and the archived flag. The type check runs before
        /// authorization, so asking for an unlisted type returns null even when the caller is not
        /// authorized.
        /// </summary>
        internal static Package Get(EnvironmentContext context, HashSet<string> types, Guid id, CacheBehavior behavior,
            CacheAccess access)
        {
            var package = _cache.Get(Galdezo.Server.DAL.Packages.Get(id, behavior, access));
            if (package == null)
                return null;

            if (!types.Contains(package.Type))
                return null;

            if (!package.Authorized(context, Properties.Resources.ImpactPackageContent))
                throw new RestAccessDeniedException();

            return package;
        }

        /// <summary>
        /// This overload accepts any zone and type but hides archived packages.
        /// </summary>
        internal static Package GetById(EnvironmentContext context, Guid id, CacheBehavior behavior,
            CacheAccess access)
        {
            var package = _cache.Get(Galdezo.Server.DAL.Packages.Get(id, behavior, access));
            if (package == null)
                return null;
            if (package.Archived)
                return null;
            if (!package.Authorized(context, Properties.Resources.ReadPackage))
                throw new RestAccessDeniedException();

            return package;
        }

        protected internal Package Get(EnvironmentContext context, HashSet<string> types, Guid id, bool archived,
            CacheBehavior behavior, CacheAccess access)
        {
            var p = _cache.Get(Galdezo.Server.DAL.Packages.Get(id, behavior, access));
            // The archived flag must match exactly, so archived packages are returned only when
            // archived is true.
            if (p == null || archived != p.Archived || !p.parent.Equals(_zoneId))
                return null;

            if (!types.Contains(p.Type))
                return null;

            if (!p.Authorized(context, Properties.Resources.AssignPackageToAssets))
                throw new RestAccessDeniedException();

            return p;
        }

        public override Package Get(EnvironmentContext context, Guid id, bool archived, CacheBehavior behavior,
            CacheAccess access)
        {
            var p = _cache.Get(Galdezo.Server.DAL.Packages.Get(id, behavior, access));
            if (p == null || p.Archived != archived || !p.parent.Equals(_zoneId))
                return null;

            // Template types are hidden by name prefix. For example, a Type of
            // "Software.Galdezo.Template.X" returns null even when the caller is authorized.
            if (p.Type.StartsWith("Software.Galdezo.Template."))
                return null;

            if (!p.Authorized(context, Properties.Resources.ReadPackage))
                throw new RestAccessDeniedException();

            return p;
        }

        internal Package Get(string name, CacheBehavior behavior, CacheAccess access)
        {
            return Get(EnvironmentContext.Current, name, behavior, access);
        }

        internal Package Get(EnvironmentContext context, string name, CacheBehavior behavior, CacheAccess access)
        {
            // The lookup is by name within this zone and does not check the archived flag.
            var package = _cache.Get(Galdezo.Server.DAL.Packages.Get(_zoneId, name, behavior, access));
            if (package == null)
                return null;
            if (package.Type.StartsWith("Software.Galdezo.Template."))
                return null;

            if (!package.Authorized(context, Properties.Resources.ReadPackage))
                throw new RestAccessDeniedException();

            return package;
        }

        protected internal IEnumerable<Package> List(EnvironmentContext context, HashSet<string> types, bool archived,
            CacheBehavior behavior = default(CacheBehavior), CacheAccess access = default(CacheAccess))
        {
            // The query runs only when enumeration starts. Here a failed authorization skips the
            // package instead of throwing.
            foreach (var i in _cache.List(Galdezo.Server.DAL.Packages.List(_zoneId, behavior, access)))
                if (i.Archived == archived && types.Contains(i.Type) && i.Authorized(context, Properties.Resources.ReadPackage))
                    yield return i;
        }

        public override IEnumerable<Package> List(EnvironmentContext context, bool archived,
            CacheBehavior behavior = default(CacheBehavior), CacheAccess access = default(CacheAccess))
        {
            foreach (var i in _cache.List(Galdezo.Server.DAL.Packages.List(_zoneId, behavior, access)))
                if (i.Archived == archived && !i.Type.StartsWith("Software.Galdezo.Template.") &&
                    i.Authorized(context, Properties.Resources.ReadPackage))
                    yield return i;
        }

        internal IEnumerable<Package> List(EnvironmentContext context, IEnumerable<Guid> ids,
            CacheBehavior behavior = default(CacheBehavior),
            CacheAccess access = default(CacheAccess))
        {
            // An empty id list ends the enumeration before any query, and duplicate ids collapse
            // into one.
            var idSet = new HashSet<Guid>(ids);
            if (idSet.Count == 0)
                yield break;

            foreach (var i in List(context, behavior, access))
            {
                if (idSet.Contains(i.ID))
                    yield return i;
            }
        }

        internal static int CleanPersonal()
        {
            return Galdezo.Server.DAL.Packages.CleanPersonal();
        }

        internal static void CleanAll(int hours)
        {
            // This differs from Clean only in passing null instead of this zone's id.
            Galdezo.Server.DAL.Packages.Clean(hours, null);
        }

        public void Clean(int hours)
        {
            Galdezo.Server.DAL.Packages.Clean(hours, _zoneId);
        }
    }
}
