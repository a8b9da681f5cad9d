/*
 * Represents a team as a REST-exposed entity that wraps a `DAL.Team` record and saves it through
 * `DAL.Teams`. Creating, saving and deleting all check the caller's rights first and turn DAL
 * failures into REST errors. The icon is stored only as a content ID and resolved again on each
 * read. The team's parent is a `Zone`. Its effective policies combine its own team permissions
 * with those from the base entity.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.Config;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class Team : Entity<Guid, DAL.Team>, IEntityName
    {
        [RestProperty]
        public Content Icon
        {
            get
            {
                // Only the content ID is stored, so each read looks up the content again using the
                // current context.
                if (data.Icon != null)
                    return Contents.GetById(EnvironmentContext.Current, data.Icon.Value);
                return null;
            }
            set
            {
                // A null value clears the icon. Non-image content is rejected before anything in
                // the data record changes.
                if (value != null && !value.Image)
                    throw new RestBadRequestException("Only content of type image/* is supported.");
                data.Icon = value != null ? (Guid?)value.ID : null;
            }
        }

        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string Name { get { return data.Name; } set { data.Name = value; } }

        [RestProperty(Searchable = true)]
        public string Description { get { return data.Description; } set { data.Description = value; } }

        /// <summary>
        /// A new owner reference built from this team's ID is made on every read.
        /// </summary>
        [RestProperty]
        public PersonalPackages Packages { get { return PersonalPackages.ForOwner(new EntityRef(ID, EntityType.Team)); } }

        [RestProperty]
        public TeamPermissions Permissions { get { return TeamPermissions.Get(ID); } }

        public override IEntity Parent
        {
            get
            {
                // Uses the `Elevated` form of the current context, or passes null when there is no
                // current context.
                return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent);
            }
        }

        internal Guid ParentID { set { data.Parent = value; } get { return data.Parent; } }

        public Team() : base(new DAL.Team()) { }

        internal Team(DAL.Team data) : base(data) { }

        protected override void InternalDelete(EnvironmentContext context)
        {
            // Deleting needs the "Write" right, the same as editing.
            if (!Authorized(context, "Write"))
                throw new RestAccessDeniedException();
                    try
                    {                
            DAL.Teams.Remove(ID);
                    }
                    catch (DalException e)
                    {
                        // A team that is still referenced is reported by its name. Any other DAL
                        // error is rethrown unchanged.
                        if (e is DalReferencedException)
                            throw new RestResourceReferencedException(Name);
                        else
                            throw;
                    }
        }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // The right checked depends on the state: a new team needs "Create" and any other
            // state needs "Write".
            if (!Authorized(context, state == DataObjectState.New ? "Create": "Write"))
                throw new RestAccessDeniedException();
            try
            {
                if (state == DataObjectState.New)
                    DAL.Teams.Add(data);
                else
                    DAL.Teams.Modify(data);
            }
            catch (DalException e)
            {
                if (e is DalDuplicateException)
                    throw new RestDuplicateResourceException("A team with the specified name already exists.");
                else
                    throw;
            }
        }

        protected internal override IEnumerable<Policy> Effective(EnvironmentContext context, EffectiveDepth depth, CacheBehavior behavior)
        {
            // Yields lazily, and the set keeps IDs that have already been yielded. The team's own
            // permission policies come first, so a policy also returned by the base keeps its
            // earlier position and appears only once.
            var policies = new HashSet<Guid>();
            foreach (var policy in Permissions.Effective(context, behavior))
                if (policies.Add(policy.ID))
                    yield return policy;
            foreach (var policy in base.Effective(context, depth, behavior))
                if (policies.Add(policy.ID))
                    yield return policy;
        }
    }
}
