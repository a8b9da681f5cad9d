/*
 * Gives access to the snapshots that belong to one package, with one shared instance per package
 * guid. Each read loads raw records from the data layer and turns them into entities through a
 * static cache that every instance shares. It then checks each entity against the caller's context
 * and throws an access-denied exception when the check fails. Adding a snapshot attaches it to
 * this package before committing it.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class PackageSnapshots : EntitySet<Guid, PackageSnapshot>
    {
        /// <summary>
        /// Guid of the owning package; lookups by id return null for snapshots whose ParentId
        /// differs from it.
        /// </summary>
        private readonly Guid package;

        /* Cache */

        private static readonly EntityCache<Guid, DAL.PackageSnapshot, PackageSnapshot> cache =
            new EntityCache<Guid, DAL.PackageSnapshot, PackageSnapshot>(86400, 256);

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        internal static PackageSnapshots Create(Guid id)
        {
            // The instance is reused per guid, so calls for the same package share this object.
            return Singleton<Guid, PackageSnapshots>.Instance(id, i => new PackageSnapshots(i));
        }

        /// <summary>
        /// Resolves the owning package with the elevated form of the current context, or with null
        /// when there is no current context.
        /// </summary>
        protected override IEntity Parent => Entities.Get<Package>(EnvironmentContext.Current?.Elevated, package, CacheBehavior.Valid, CacheAccess.Read);

        private PackageSnapshots(Guid id)
        {
            package = id;
        }

        internal static PackageSnapshot Read(EnvironmentContext context, Guid guid, CacheBehavior behavior, CacheAccess access)
        {
            // Unlike the instance Get, this does not check which package the snapshot belongs to.
            var rawPackageSnapshot = DAL.PackageSnapshots.Get(guid, behavior, access);
            var packageSnapshot = cache.Get(rawPackageSnapshot);

            if (packageSnapshot == null) return null;

            if (!packageSnapshot.Authorized(context, "")) throw new RestAccessDeniedException();

            return packageSnapshot;
        }

        public override void Add(EnvironmentContext context, PackageSnapshot entity)
        {
            // The caller must leave ParentId empty, because it is always overwritten with this
            // package.
            if (!entity.ParentId.Equals(Guid.Empty)) throw new ArgumentException("A new entity should have guid Guid.Empty", nameof(entity.ParentId));

            entity.ParentId = package;

            entity.Commit(context);
        }

        public override PackageSnapshot Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var ss = DAL.PackageSnapshots.Get(id, behavior, access);

            var result = cache.Get(ss);

            // A snapshot of another package is reported as absent rather than denied.
            if (result == null || !result.ParentId.Equals(package)) return null;

            if (!result.Authorized(context, "")) throw new RestAccessDeniedException();

            return result;
        }

        public PackageSnapshot Get(PackageEntitlementStage stage, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return Get(EnvironmentContext.Current, stage, behavior, access);
        }

        public PackageSnapshot Get(EnvironmentContext context, PackageEntitlementStage stage, CacheBehavior behavior, CacheAccess access)
        {
            foreach (var raw in DAL.PackageSnapshots.List(package, behavior, access))
            {
                // Only the first record whose Type equals the stage is returned, and later matches
                // are ignored.
                if (raw.Type != (byte) stage) continue;

                var result = cache.Get(raw);

                if (!result.Authorized(context, "")) throw new RestAccessDeniedException();

                return result;
            }

            return null;
        }

        public override IEnumerable<PackageSnapshot> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
        {
            foreach (var packageSnapshot in Authorized(context, "", cache.List(DAL.PackageSnapshots.List(package, behavior, access))))
                yield return packageSnapshot;
        }

        public PackageSnapshot Select(EnvironmentContext context, PackageEntitlementStage stage, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            PackageSnapshot result = null;

            foreach (var packageSnapshot in List(context, behavior, access))
            {
                // Picks the lowest type at or above the stage; for stage 2 with types 1, 3 and 5,
                // it skips 1 and chooses 3 over 5, and it returns null if none qualify.
                if ((byte) stage > (byte) packageSnapshot.Type)
                    continue;

                if (result == null || (byte) packageSnapshot.Type < (byte) result.Type)
                    result = packageSnapshot;
            }

            return result;
        }

        public PackageSnapshot Select(PackageEntitlementStage stage, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            return Select(EnvironmentContext.Current, stage, behavior, access);
        }

        /// <summary>
        /// Both Clean overloads only pass their arguments to the data layer.
        /// </summary>
        internal static int Clean() => DAL.PackageSnapshots.CleanPersonal();

        internal static void Clean(int days, int compression = 0, Guid? guid = null) => DAL.PackageSnapshots.Clean(days, compression, guid);
    }
}
