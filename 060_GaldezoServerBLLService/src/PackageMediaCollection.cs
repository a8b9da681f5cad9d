/*
 * Serves a package's media as a REST resource, wrapping each business-layer item in a
 * PackageMedia. Both a lookup by Guid and a listing read from the parent package's media under the
 * elevated context, passing the caller's cache settings through. A listing is built lazily during
 * enumeration.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL.Service
{
    [RestResource()]
    public class PackageMediaCollection : EntityCollection<Guid, PackageMedia>
    {
        private readonly global::Galdezo.Server.BLL.Package parent;

        internal PackageMediaCollection(global::Galdezo.Server.BLL.Package parent)
        {
            this.parent = parent;
        }

        protected override PackageMedia Get(EnvironmentContext context, Guid id, CacheBehavior behavior = 0, CacheAccess access = 0)
        {
            global::Galdezo.Server.BLL.PackageMedia media = parent.Media.Get(context.Elevated, id, behavior, access);

            // An unknown id gives null instead of a PackageMedia wrapping a null entity.
            if (media != null)
            {
                return new PackageMedia(media);
            }

            return null;
        }

        protected override IEnumerable<PackageMedia> List(EnvironmentContext context, CacheBehavior behavior = 0, CacheAccess access = 0)
        {
            // Every media item is yielded, with no filtering by type or state.
            foreach (var media in parent.Media.List(context.Elevated, behavior, access))
            {
                yield return new PackageMedia(media);
            }
        }
    }
}
