/*
 * A group of filters owned by a filter collection. Its Filters property gives the Filters set
 * keyed by this group's ID, and Evaluate hands over to that set with the operator chosen by the
 * caller. Sets can be created and deleted but not modified: committing in any state other than New
 * throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using DFilterSet = Galdezo.Server.DAL.FilterSet;
using DFilterSets = Galdezo.Server.DAL.FilterSets;

namespace Galdezo.Server.BLL
{
    public class FilterSet : Entity<Guid, DFilterSet>, IEntity
    {
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
        /// <summary>
        /// The owning collection is looked up through the current context's Elevated value, which
        /// is null when there is no current context.
        /// </summary>
        public override IEntity Parent => Entities.Get<FilterCollectionBase>(EnvironmentContext.Current?.Elevated, data.Parent);
        internal Guid ParentID
        {
            get => data.Parent;
            set => data.Parent = value;
        }

        [RestProperty]
        public Filters Filters => Filters.Instance(data.ID);
        public FilterSet() : base(new DFilterSet())
        {
        }
        internal FilterSet(DFilterSet data) : base(data)
        {
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, Rights.Remove))
            {
                throw new RestAccessDeniedException();
            }
            try
            {
                DFilterSets.Remove(data.ID);
            }
            catch (DalException ex)
            {
                if (ex is DalReferencedException)
                {
                    throw new RestResourceReferencedException("The filter set is referenced by another resource.");
                }
                else
                {
                    throw;
                }
            }
        }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // A new set needs Add rights and any other state needs Manage rights, so the rights
            // check runs before the unsupported-state exception.
            if (!Authorized(context, state == DataObjectState.New ? Rights.Add : Rights.Manage))
            {
                throw new RestAccessDeniedException();
            }

            if (state == DataObjectState.New)
            {
                DFilterSets.Add(this.data);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        internal Boolean Evaluate(EnvironmentContext c, CacheBehavior b, FilterSetOperator o)
        {
           // FilterSets.Evaluate passes the opposite of its own operator here, so the filters
           // inside a set combine the other way from the sets themselves.
           return Filters.Evaluate(c,b, o);
        }
    }
}
