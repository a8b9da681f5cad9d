/*
 * Exposes the actions of one action set to the REST layer as read-only wrappers. Action forwards
 * its properties to the wrapped BLL action and wraps its filters and attributes on each read.
 * Actions enumerates the set's actions under the elevated context and sorts them by Position.
 * Lookup by ID returns null.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.Connector;

#endregion

namespace Galdezo.Server.BLL.Service
{
    public class Action
        : Entity< Guid >
        , IComparable
    {
        /// <summary>
        /// Sole source for every property; the wrapper stores nothing else.
        /// </summary>
        private readonly BLL.Action _action;

        internal Action( BLL.Action action )
        {
            _action = action;
        }

        public override Guid ID
        {
            get
            {
                return _action.ID;
            }
        }


        [ RestProperty ]
        public string Name
        {
            get
            {
                return _action.Name;
            }
        }


        [ RestProperty ]
        public string Type
        {
            get
            {
                return _action.Type;
            }
        }


        [ RestProperty ]
        public bool Enabled
        {
            get
            {
                return _action.Enabled;
            }
        }


        [ RestProperty ]
        public bool IgnoreErrors
        {
            get
            {
                return _action.IgnoreErrors;
            }
        }
        
        [ RestProperty ]
        public ActionContext Context
        {
            get
            {
                return _action.Context;
            }
        }

        [ RestProperty ]
        public Dictionary< string, object > Settings
        {
            get
            {
                return _action.Settings;
            }
        }


        [ RestProperty ]
        public EntityFilters Filters
        {
            get
            {
                var filters = _action.Filters;

                // Null filters stay null instead of being wrapped.
                if( filters == null )
                    return null;

                return new EntityFilters( filters );
            }
        }


        [ RestProperty ]
        public Attributes Attributes
        {
            get
            {
                // A new Attributes wrapper on every read; lookups and listing against the action's
                // attributes run only when the REST layer calls them.
                return new Attributes( _action.Attributes );
            }
        }


        /// <summary>
        /// Same rule as ActionSet: Position ascending, and any argument that is not an Action makes
        /// this instance compare as greater by returning 1.
        /// </summary>
        public int CompareTo( object obj )
        {
            var item = obj as Action;

            if( item != null )
                return _action.Position.CompareTo( item._action.Position );

            return 1;
        }
    }


    public class Actions
        : EntityCollection< Guid, Action >
    {
        private readonly BLL.ActionSet _actionSet;

        internal Actions( BLL.ActionSet actionSet )
        {
            _actionSet = actionSet;
        }
        
        protected override Action Get( EnvironmentContext context, Guid id, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            // Returns null for every id; single actions are not looked up here.
            return null;
        }

        
        protected override IEnumerable< Action > List( EnvironmentContext context, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            var list = new List< Action >();

            // The list is built eagerly, so the underlying List call runs once per REST list
            // request, before sorting.
            foreach (var item in _actionSet.Actions.List(context.Elevated, behavior, access))
                list.Add( new Action( item ) );
            
            // Puts the actions in Position order through CompareTo; equal positions have no fixed
            // order because List.Sort is unstable.
            list.Sort();

            return list;
        }
    }
}
