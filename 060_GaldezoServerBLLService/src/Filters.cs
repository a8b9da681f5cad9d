/*
 * Exposes filter definitions to the REST layer as read-only wrappers. EntityFilters wraps a filter
 * collection together with its set operator and hands the whole collection to a FilterSets
 * wrapper. FilterSet exposes its filters through Filters, which enumerates them lazily under the
 * elevated context. Filter forwards type, value, operator and settings and wraps its attributes.
 * Each nested property builds a new wrapper on every read.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using Galdezo.Cache;
using Galdezo.Rest;

#endregion

namespace Galdezo.Server.BLL.Service
{
    public class EntityFilters
        : Entity< Guid >
    {
        /// <summary>
        /// Source for both the operator and the Sets collection; the wrapper holds no other state.
        /// </summary>
        private readonly FilterCollectionEntity _filters;

        internal EntityFilters( FilterCollectionEntity filters )
        {
            _filters = filters;
        }

        public override Guid ID
        {
            get
            {
                return _filters.ID;
            }
        }


        [ RestProperty ]
        public FilterSetOperator Operator
        {
            get
            {
                return _filters.Operator;
            }
        }


        [ RestProperty ]
        public FilterSets Sets
        {
            get
            {
                // The whole filter collection is passed, not a single set.
                return new FilterSets( _filters );
            }
        }
    }


    public class Filter
        : Entity< Guid >
    {
        private readonly BLL.Filter _filter;

        internal Filter( BLL.Filter filter )
        {
            _filter = filter;
        }

        public override Guid ID
        {
            get
            {
                return _filter.ID;
            }
        }


        [ RestProperty ]
        public string Type
        {
            get
            {
                return _filter.Type;
            }
        }


        [ RestProperty ]
        public string Value
        {
            get
            {
                return _filter.Value;
            }
        }


        [ RestProperty ]
        public FilterOperator Operator
        {
            get
            {
                return _filter.Operator;
            }
        }


        [ RestProperty ]
        public Dictionary< string, object > Settings
        {
            get
            {
                return _filter.Settings;
            }
        }


        [ RestProperty ]
        public Attributes Attributes
        {
            get
            {
                // A new Attributes wrapper on every read, bound to this filter's attributes.
                return new Attributes( _filter.Attributes );
            }
        }
        
    }


    public class Filters
        : EntityCollection< Guid, Filter >
    {
        private readonly BLL.FilterSet _filterSet;

        internal Filters( BLL.FilterSet filterSet )
        {
            _filterSet = filterSet;
        }

        protected override Filter Get( EnvironmentContext context, Guid id, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            // Returns null for every id, so a single filter cannot be reached by id.
            return null;
        }


        protected override IEnumerable< Filter > List( EnvironmentContext context, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            // Lazy iterator: the underlying List runs each time the result is enumerated. Filters
            // keep its order, since no sort is applied.
            foreach( var item in _filterSet.Filters.List( context.Elevated, behavior, access ) )
                yield return new Filter( item );
        }
    }


    public class FilterSet
        : Entity< Guid >
    {
        private readonly BLL.FilterSet _filterSet;

        internal FilterSet( BLL.FilterSet filterSet )
        {
            _filterSet = filterSet;
        }

        public override Guid ID
        {
            get
            {
                return _filterSet.ID;
            }
        }


        [ RestProperty ]
        public Filters Filters
        {
            get
            {
                // A new Filters collection on every read, bound to this set.
                return new Filters( _filterSet );
            }
        }        
    }
}
