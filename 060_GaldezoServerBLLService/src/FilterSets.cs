/*
 * Presents the filter sets held by a FilterCollectionEntity as service-layer FilterSet wrappers.
 * Listing reads the underlying sets and wraps each one lazily, as the caller enumerates.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;

namespace Galdezo.Server.BLL.Service
{
    public class FilterSets : EntityCollection<Guid, FilterSet>
    {
        private readonly FilterCollectionEntity collection;

        internal FilterSets(FilterCollectionEntity collection)
        {
            this.collection = collection;
        }

        protected override FilterSet Get(EnvironmentContext context, Guid id, CacheBehavior behavior = 0, CacheAccess access = 0)
        {
            return null;
        }

        protected override IEnumerable<FilterSet> List(EnvironmentContext context, CacheBehavior behavior = 0, CacheAccess access = 0)
        {
            // The caller's cache behavior and access pass through unchanged, but the read runs
            // under context.Elevated rather than the caller's own context.
            foreach (global::Galdezo.Server.BLL.FilterSet set in collection.Sets.List(context.Elevated, behavior, access))
            {
                yield return new FilterSet(set);
            }
        }
    }
}
