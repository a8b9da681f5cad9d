/*
 * Presents the action sets of a package snapshot to the REST layer as read-only wrappers.
 * ActionSet forwards each property to the wrapped BLL action set and builds new Actions and
 * EntityFilters wrappers whenever those properties are read. ActionSets lists the snapshot's sets
 * under the elevated context and returns them sorted by Position. Lookup by ID returns null.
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
    public class ActionSet
        : Entity< Guid >
        , IComparable
    {
        /// <summary>
        /// Every property reads straight from this wrapped BLL object; the wrapper keeps no state
        /// of its own.
        /// </summary>
        private readonly BLL.ActionSet _actionSet;

        internal ActionSet( BLL.ActionSet actionSet )
        {
            _actionSet = actionSet;
        }

        public override Guid ID
        {
            get
            {
                return _actionSet.ID;
            }
        }


        [ RestProperty ]
        public string Name
        {
            get
            {
                return _actionSet.Name;
            }
        }


        [ RestProperty ]
        public string Collection
        {
            get
            {
                return _actionSet.Collection;
            }
        }


        [ RestProperty ]
        public ActionSetType Type
        {
            get
            {
                return _actionSet.Type;
            }
        }


        [ RestProperty ]
        public bool Enabled
        {
            get
            {
                return _actionSet.Enabled;
            }
        }


        [ RestProperty ]
        public ActionSetProcess Process
        {
            get
            {
                return _actionSet.Process;
            }
        }


        [ RestProperty ]
        public ActionSetFrequency Frequency
        {
            get
            {
                return _actionSet.Frequency;
            }
        }


        [ RestProperty ]
        public Actions Actions
        {
            get
            {
                // A new collection wrapper on every read; the set's actions are only fetched when
                // that collection is listed.
                return new Actions( _actionSet );
            }
        }


        [ RestProperty ]
        public EntityFilters Filters
        {
            get
            {
                var filters = _actionSet.Filters;

                // A set without filters yields null, so callers never receive a wrapper around a
                // null collection.
                if( filters == null )
                    return null;

                return new EntityFilters( filters );
            }
        }


        /// <summary>
        /// Orders by Position ascending: positions 2 and 5 compare as negative, so 2 sorts first.
        /// Any argument that is not an ActionSet, including null, makes this instance compare as
        /// greater.
        /// </summary>
        public int CompareTo( object obj )
        {
            var item = obj as ActionSet;

            if( item != null )
                return _actionSet.Position.CompareTo( item._actionSet.Position );

            return 1;
        }
    }


    public class ActionSets
        : EntityCollection< Guid, ActionSet >
    {
        private readonly BLL.PackageSnapshot _packageSnapshot;

        internal ActionSets( BLL.PackageSnapshot packageSnapshot )
        {
            _packageSnapshot = packageSnapshot;
        }

        protected override ActionSet Get( EnvironmentContext context, Guid id, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            // Returns null for every id, so action sets are only reachable through List.
            return null;
        }


        protected override IEnumerable< ActionSet > List( EnvironmentContext context, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            var list = new List< ActionSet >();

            foreach (var item in _packageSnapshot.ActionSets.List(context.Elevated, behavior, access))
                list.Add( new ActionSet( item ) );
            
            // Sort relies on CompareTo, so the result is in Position order; List.Sort is not
            // stable, so sets with equal positions may come out in any order.
            list.Sort();

            return list;
        }
    }
}
