/*
 * Presents the current zone's teams as entries of one workspace. Get and List load teams through
 * the elevated context, keep only those passing the zone-level authorization check, wrap each in a
 * WorkspaceTeam bound to this workspace's id, and then run the wrapper's own authorization check.
 * Add binds a new entity to this workspace and zone, commits it and caches its team. Instances are
 * obtained per workspace id through ForWorkspace.
 */
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;

namespace Galdezo.Server.BLL {
    public class WorkspaceTeams : EntitySet<global::System.Guid,WorkspaceTeam>, IRestEntitySet, IRestReadOnlyEntityCollection {
        private readonly global::System.Guid workspaceId;
        public override void Add( EnvironmentContext context,  WorkspaceTeam entity) {
            global::System.Guid id = entity.WorkspaceID;
            // An entity that already carries a workspace id is rejected before any field is
            // changed.
            if (!id.Equals(global::System.Guid.Empty))
                throw new global::System.ArgumentException(kv.elr("", 62688), kv.elr("", 61628));
            entity.WorkspaceID = workspaceId;
            // The team id comes from the context's zone, not from the entity passed in.
            entity.TeamID = context.Zone.ID;
            entity.Commit(context);
            context.CacheEntity(entity.Team);
        }

        /// <summary>
        /// When no current context exists, the null-conditional passes null as the context.
        /// </summary>
        protected override IEntity Parent => Entities.Get<Workspace>(EnvironmentContext.Current?.Elevated, workspaceId, CacheBehavior.Default, CacheAccess.Read);

        public override WorkspaceTeam Get(EnvironmentContext context, global::System.Guid id,  CacheBehavior behavior,  CacheAccess access) {
            Team entity = context.Zone.Teams.Get(context.Elevated, id, behavior, access);
            // A missing team and a failed zone-level check both yield null, so the caller cannot
            // tell them apart; only the wrapper check throws.
            if (entity == null || !context.Authorized(entity, typeof(PersonalPackage), EffectiveDepth.Self, kv.elr("", 61926)))
                return null;
            WorkspaceTeam workspaceTeam = new WorkspaceTeam(workspaceId, entity);
            if (!workspaceTeam.Authorized(context, kv.elr("", 61926)))
                throw new RestAccessDeniedException();
            return workspaceTeam;
        }

        public override IEnumerable<WorkspaceTeam> List( EnvironmentContext context,  CacheBehavior behavior = CacheBehavior.Default,  CacheAccess access = CacheAccess.Default) {
            foreach (Team team in context.Zone.Teams.List(context.Elevated, behavior, access)) {
                // List skips items that fail either check instead of throwing.
                if (!context.Authorized(team, typeof(PersonalPackage), EffectiveDepth.Self, kv.elr("", 62358)))
                    continue;
                WorkspaceTeam workspaceTeam = new WorkspaceTeam(workspaceId, team);
                if (!workspaceTeam.Authorized(context, kv.elr("", 62358)))
                    continue;
                yield return workspaceTeam;
            }
        }

        private WorkspaceTeams(
          global::System.Guid workspaceId) {
            this.workspaceId = workspaceId;
        }

        internal static WorkspaceTeams ForWorkspace(global::System.Guid workspaceId) {
            // The private constructor is reached only through this factory lambda, keyed by
            // workspace id.
            return Singleton<global::System.Guid,WorkspaceTeams>.Instance(workspaceId, id => new WorkspaceTeams(id));
        }
    }
}
