/*
 * Models a team permission: an `EntityPolicy` record whose ID is an identity ID, whose `Parent` is
 * the team ID and whose `Policy` is the privilege's policy ID. `TeamPermissions` is the per-team
 * set of these. It is fetched as a shared instance for each team ID and keeps its own entity
 * cache. `Add` attaches an unattached permission to the team and commits it. `Get` and `List` read
 * records through the DAL, map them through the cache and apply "Read" authorization. `Effective`
 * resolves the policies that apply to the context's identities for this team and memoizes the
 * result in the context.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class TeamPermission : Entity<string, EntityPolicy>
    {
        protected internal override AuthorizationType Authorization { get { return AuthorizationType.Parent; } }

        [RestProperty(Required = true, Nullable = false)]
        public TeamPrivilege Privilege { get { return data.Policy.GetTeamPrivilege(); } set { data.Policy = value.GetID(); } }

        [RestProperty(Required = true, Nullable = false)]
        public Identity Identity
        {
            // The identity is looked up in the enclosing `Zone` using this permission's ID as the
            // key, bypassing the cache.
            get { return Find<Zone>().Identities.Get(ID, CacheBehavior.Bypass); }
            set
            {
                // Only group and context identities are accepted. Assigning an identity changes
                // `data.ID`, which is also this entity's key.
                if (value.Type != IdentityType.Group && value.Type != IdentityType.Context)
                    throw new ArgumentException("Team permission identity must be of type group or custom.", "value");
                data.ID = value.ID;
            }
        }

        [RestProperty]
        public IdentityRef IdentityRef
        {
            // Uses the system context rather than the caller's.
            get { return IdentityRef.Get(EnvironmentContext.System, ID); }
        }

        internal Guid ParentID { get { return data.Parent; } set { data.Parent = value; } }

        internal string IdentityID { set { data.ID = value; } }

        public override IEntity Parent
        {
            get
            {
                // The parent team is loaded with the elevated current context, or with null when
                // there is none.
                return Entities.Get<Team>(EnvironmentContext.Current?.Elevated, data.Parent);
            }
        }

        public TeamPermission() : base(new EntityPolicy()) { }

        internal TeamPermission(EntityPolicy data) : base(data) { }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            if (!Authorized(context, state == DataObjectState.New ? "Create" : "Write"))
                throw new RestAccessDeniedException();
            try
            {
                if (state == DataObjectState.New)
                    DAL.EntityPolicies.Add(data);
                else
                    DAL.EntityPolicies.Modify(data);
            }
            catch (DalException e)
            {
                // Duplicates are reported as an identity already holding this privilege.
                if (e is DalDuplicateException)
                    throw new RestDuplicateResourceException("An identity with the specified privilege already exists.");
                else
                    throw;
            }
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, "Write"))
                throw new RestAccessDeniedException();
            // Removal is keyed by both the team ID and the identity ID.
            DAL.EntityPolicies.Remove(data.Parent, ID);
        }
    }

    public class TeamPermissions : EntitySet<string, TeamPermission>
    {
        /// <summary>
        /// Turns `EntityPolicy` records into `TeamPermission` objects for this set. Because the set
        /// is shared per team, so is this cache.
        /// </summary>
        private readonly EntityCache<string, EntityPolicy, TeamPermission> Cache = new EntityCache<string, EntityPolicy, TeamPermission>(14400, 4);
        private readonly Guid teamID;
        /// <summary>
        /// Holds only the team ID. It is built once because the DAL queries take an array of parent
        /// IDs.
        /// </summary>
        private readonly Guid[] parentIDs;

        protected internal override AuthorizationType Authorization { get { return AuthorizationType.Parent; } }

        internal static TeamPermissions Get(Guid teamID)
        {
            // Returns the instance shared for this team ID, using the factory to create it.
            return Singleton<Guid, TeamPermissions>.Instance(teamID, id => new TeamPermissions(id));
        }

        protected override IEntity Parent
        {
            get
            {
                return Entities.Get<Team>(EnvironmentContext.Current?.Elevated, teamID);
            }
        }

        private TeamPermissions(Guid teamID)
        {
            this.teamID = teamID;
            parentIDs = new Guid[] { teamID };
        }

        public override void Add(EnvironmentContext context, TeamPermission entity)
        {
            // The permission must not belong to any team yet, meaning its `ParentID` is empty. The
            // commit then checks "Create" or "Write" according to the entity's state.
            if (!entity.ParentID.Equals(Guid.Empty))
                throw new ArgumentException("Team permission already has a team.", "entity");
            entity.ParentID = teamID;
            entity.Commit(context);
        }

        public override TeamPermission Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            // A blank ID throws not-found, but an unknown non-blank ID returns null.
            if (string.IsNullOrWhiteSpace(id))
                throw new RestResourceNotFoundException(id);
            var data = DAL.EntityPolicies.Get(parentIDs, id, behavior, access);
            if (data == null) return null;
            var entity = Cache.Get(data);
            // A record the caller may not read throws instead of returning null.
            if (!entity.Authorized(context, "Read"))
                throw new RestAccessDeniedException();
            return entity;
        }

        public override IEnumerable<TeamPermission> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Unlike `Get`, the whole cached sequence goes through the `Authorized` overload for
            // "Read".
            foreach (var data in Authorized(context, "Read", Cache.List(DAL.EntityPolicies.List(parentIDs, behavior, access))))
                yield return data;
        }

        public IEnumerable<Policy> Effective(EnvironmentContext context, CacheBehavior behavior)
        {
            IEnumerable<Policy> policies;
            // Memoized in the context per team ID, so the DAL resolution runs at most once per
            // context for each team. The first call returns the sequence from `Policies.List`
            // itself, while later calls get the stored list copy.
            if (context.Policies.TryGetValue(teamID, out policies))
                return policies;
            policies = Policies.List(DAL.EntityPolicies.Resolve(teamID, context.Identities, behavior), behavior, CacheAccess.Read);
            context.Policies[teamID] = new List<Policy>(policies);
            return policies;
        }
    }
}
