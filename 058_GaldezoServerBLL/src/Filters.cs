/*
 * Lists, fetches, adds and evaluates the filters of one filter set, with one instance per set ID
 * kept by Singleton. Reads go through the data layer and a static entity cache shared by all
 * instances. Evaluate runs each filter's Evaluate and joins the results with the given operator,
 * stopping at the first result that decides the outcome.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using CFilters = Galdezo.Server.DAL.Filters;

namespace Galdezo.Server.BLL
{
    public class Filters : EntitySet<Guid, Filter>
    {
        private readonly Guid parent;
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
        private static readonly EntityCache<Guid, Galdezo.Server.DAL.Filter, Filter> cache =
            new EntityCache<Guid, Galdezo.Server.DAL.Filter, Filter>(14400, 256);

        internal static Filters Instance(Guid g) => Singleton<Guid, Filters>.Instance(g, (key) => new Filters(key));
        protected override IEntity Parent => Entities.Get<FilterSet>(EnvironmentContext.Current?.Elevated, parent);
        private Filters(Guid g)
        {
            parent = g;
        }

        public override void Add(EnvironmentContext context, Filter entity)
        {
            var p = entity.ParentID;
            // A new filter must arrive without a parent; it is given this set's ID and committed
            // immediately, and a filter that already has a parent is rejected.
            if (p.Equals(Guid.Empty))
            {
                entity.ParentID = parent;
            }
            else
            {
                throw new ArgumentException("The value cannot be set when a new value is created", nameof(FilterSet.Filters));
            }
            entity.Commit(context);
        }
        internal static Filter InternalGet(EnvironmentContext context, Guid key, CacheBehavior behavior, CacheAccess access)
        {
            // Unlike Get, this does not check that the filter belongs to this set.
            if (cache.Get(CFilters.Get(key, behavior, access)) is var e && e != null)
            {
                if (!e.Authorized(context, Rights.Read))
                {
                    throw new RestAccessDeniedException();
                }
                return e;
            }
            return null;
        }
        public override Filter Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // Filters of another set are reported as absent (null), while unauthorized ones throw.
            if (cache.Get(DAL.Filters.Get(id, behavior, access)) is var e && (e != null && e.ParentID.Equals(parent)))
            {
                if (!e.Authorized(context, Rights.Read))
                {
                    throw new RestAccessDeniedException();
                }
                return e;
            }
            return null;
        }
        public override IEnumerable<Filter> List(EnvironmentContext context, CacheBehavior behavior = 0, CacheAccess access = 0)
        {
            foreach (var e in Authorized(context, Rights.Read, cache.List(CFilters.List(parent, behavior, access))))
            {
                yield return e;
            }
        }
        internal Boolean Evaluate(EnvironmentContext c, CacheBehavior b, FilterSetOperator o)
        {
            var n = 0;
            foreach (var f in List(b))
            {
                n++;
                // An exception from a filter counts as false, so under And it fails the set and
                // under Or it is passed over.
                Boolean t = false;
                try
                {
                    t = f.Evaluate(c, b);
                }
                catch { }
                if ((o == FilterSetOperator.Or) & t)
                {
                    return true;
                }
                if (o == FilterSetOperator.And && !t)
                {
                    return false;
                }
            }
            // With no filters the set matches under either operator. For example, And over [true,
            // true] ends here and returns true, while Or over [false] returns false.
            return n == 0 ? true : o == FilterSetOperator.And;
        }
    }
}
