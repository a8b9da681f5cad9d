/*
 * Lists, fetches, adds and evaluates the filter sets of one parent collection, with one instance
 * per parent ID kept by Singleton. Reads go through the data layer and then a static entity cache
 * shared by every instance, and sets fetched by ID must pass a Read check. Evaluate combines the
 * sets with the given operator, while each set combines its own filters with the opposite one.
 */
using System;
using System.Collections.Generic;
using Galdezo.DAL;
using Galdezo.Rest;
using DFilterSets = Galdezo.Server.DAL.FilterSets;
using Galdezo.Cache;
using Galdezo.Common;

namespace Galdezo.Server.BLL
{
    public class FilterSets : EntitySet<Guid, FilterSet>
    {
        private readonly Guid parent;
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
        private static readonly EntityCache<Guid, Galdezo.Server.DAL.FilterSet, FilterSet> cache =
           new EntityCache<Guid, Galdezo.Server.DAL.FilterSet, FilterSet>(14400, 256);

        internal static FilterSets Instance(Guid g) => Singleton<Guid, FilterSets>.Instance(g, (key) => new FilterSets(key));
        protected override IEntity Parent => Entities.Get<FilterCollectionBase>(EnvironmentContext.Current?.Elevated, parent);
        private FilterSets(Guid g)
        {
            parent = g;
        }

        public override void Add(EnvironmentContext context, FilterSet entity)
        {
            var p = entity.ParentID;
            // A new set must not carry a parent yet. It is attached to this collection's parent
            // and committed at once, so Add cannot place a set under another collection.
            if (p.Equals(Guid.Empty))
            {
                entity.ParentID = parent;
            }
            else
            {
                throw new ArgumentException("The value cannot be set when a new value is created", nameof(FilterCollectionBase.Sets));
            }
            entity.Commit(context);
        }
        internal static FilterSet InternalGet(EnvironmentContext context, Guid key, CacheBehavior behavior, CacheAccess access)
        {
            // Unlike Get, this skips the parent check, so any set can be fetched by ID; an
            // unauthorized caller gets an exception rather than null.
            if (cache.Get(DFilterSets.Get(key, behavior, access)) is var e && e != null)
            {
                if (!e.Authorized(context, Rights.Read))
                {
                    throw new RestAccessDeniedException();
                }
                return e;
            }
            return null;
        }
        public override FilterSet Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // A set that exists but belongs to another parent returns null, just as a missing one
            // does.
            if (cache.Get(DFilterSets.Get(id, behavior, access)) is var e && (e != null && e.ParentID.Equals(parent)))
            {
                if (!e.Authorized(context, Rights.Read))
                {
                    throw new RestAccessDeniedException();
                }
                return e;
            }
            return null;
        }
        public override IEnumerable<FilterSet> List(EnvironmentContext context, CacheBehavior behavior = 0, CacheAccess access = 0)
        {
            foreach (var e in Authorized(context, Rights.Read, cache.List(DFilterSets.List(parent, behavior, access))))
            {
                yield return e;
            }
        }
        internal Boolean Evaluate(EnvironmentContext c, CacheBehavior b, FilterSetOperator o)
        {
            var n = 0;
            // Flipping the operator makes Or mean that some set has all of its filters matching,
            // and And mean that every set has at least one matching filter.
            var v = o == FilterSetOperator.Or ? FilterSetOperator.And : FilterSetOperator.Or;
            foreach (var f in List(b))
            {
                n++;
                var t = f.Evaluate(c, b, v);
                if ((o == FilterSetOperator.Or) & t)
                {
                    return true;
                }
                if (o == FilterSetOperator.And && !t)
                {
                    return false;
                }
            }
            // An empty collection matches. Otherwise, reaching the end means And saw no false and
            // Or saw no true. For example, o = Or over sets evaluating to [false, false] returns
            // false, while o = Or over no sets returns true.
            return n == 0 ? true : o == FilterSetOperator.And;
        }
    }
}
