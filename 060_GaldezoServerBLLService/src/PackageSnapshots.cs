using Galdezo.Cache;
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL.Service
{
    /// <summary>
    /// Exposes only archived (earlier) snapshots of a package. Any other snapshot type stays hidden from both
    /// lookup and listing.
    /// </summary>
    [RestResource]
    public class PackageSnapshots : EntityCollection<Guid, PackageSnapshot>
    {
        private readonly BLL.Package parent;

        internal PackageSnapshots(BLL.Package parent)
        {
            this.parent = parent;
        }

        protected override PackageSnapshot Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Lookup runs under the elevated context, so visibility rests on the type check below
            // rather than on the caller's context.
            var snapshot = parent.Snapshots.Get(context.Elevated, id, behavior, access);

            // A missing snapshot makes the switch value null, which falls into default and returns
            // null, the same as a snapshot of another type.
            switch(snapshot?.Type)
            {
                case PackageSnapshotType.Archived: return new Service.PackageSnapshot(snapshot);
                default: return null;
            }
        }

        protected override IEnumerable<PackageSnapshot> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach(Galdezo.Server.BLL.PackageSnapshot snapshot in parent.Snapshots.List(context.Elevated, behavior, access)){
                // Same rule as lookup: non-archived snapshots are skipped so that listing and
                // lookup agree.
                if(snapshot.Type != PackageSnapshotType.Archived)
                {
                    continue;
                }
                yield return new Service.PackageSnapshot(snapshot);
            }
        }
    }
}
