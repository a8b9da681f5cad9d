/*
 * Exposes one workspace's approvals as a REST entity set, wrapping data-layer approval records in
 * WorkspaceApproval entities through a cache. Both Get and List limit results to the packages
 * returned by PackageEntitlements.GetApprovals for the caller, then apply a per-item authorization
 * check.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using WorkspaceApprovalsDAL = Galdezo.Server.DAL.Approvals;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Contains the approvals
    /// </summary>
    public class WorkspaceApprovals : EntitySet<Guid, WorkspaceApproval>
    {
        /// <summary>
        /// Workspace ID
        /// </summary>
        private readonly Guid id;

        /// <summary>
        /// Results cache
        /// </summary>
        private readonly EntityCache<Guid, Galdezo.Server.DAL.Approval, WorkspaceApproval> results;

        /// <summary>
        /// Gets the approvals
        /// </summary>
        /// <param name="datasource"></param>
        /// <returns></returns>
        internal static WorkspaceApprovals Instance(Guid datasource)
        {
            // Callers obtain sets here, keyed by workspace ID, because the constructor is private.
            return Singleton<Guid, WorkspaceApprovals>.Instance(datasource, (a) => new WorkspaceApprovals(a));
        }

        /// <inherits />
        protected override IEntity Parent { get { return Entities.Get<Workspace>(EnvironmentContext.Current?.Elevated, id); } }

        /// <summary>
        /// Creates a new approvals set
        /// </summary>
        /// <param name="datasource"></param>
        private WorkspaceApprovals(Guid datasource)
        {
            id = datasource;

            // CreateResultEntity is the factory the cache uses to turn each data record into an
            // entity.
            results = new EntityCache<Guid, Galdezo.Server.DAL.Approval, WorkspaceApproval>(14400, 0, CreateResultEntity);
        }

        /// <summary>
        /// Creates a new result object
        /// </summary>
        /// <param name="activation"></param>
        /// <returns></returns>
        private WorkspaceApproval CreateResultEntity(Galdezo.Server.DAL.Approval activation)
        {
            // The stored workspace ID is passed along so each approval entity is tied to this
            // workspace.
            return new WorkspaceApproval(activation, id);
        }

        /// <inherits />
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // This action is refused outright, before the base rules are consulted.
            if (action == Tools.doaJ(14077))
                return false;

            // For this action, the answer depends only on whether the caller is an approver, not
            // on the base rules.
            if (action == Tools.doaJ(12980))
                return PackageEntitlements.GetApprover(environment);

            return base.IsAuthorized(environment, action);
        }

        /// <inherits />
        public override WorkspaceApproval Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var target = WorkspaceApprovalsDAL.Get(id, behavior, access);

            // The record is loaded first, but it is returned only if its package is among the
            // caller's entitled approvals; otherwise the method returns null.
            foreach (var e in PackageEntitlements.GetApprovals(context, behavior))
                if (target.Package == e)
                {
                    var en = results.Get(target);

                    // Once a record matches, a failed check throws rather than returning null.
                    if (!en.Authorized(context, Tools.doaJ(14138)))
                        throw new RestAccessDeniedException();

                    return en;
                }

            return null;
        }

        /// <inherits />
        public override IEnumerable<WorkspaceApproval> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // The data-layer query is already restricted to the entitled packages, and each cached
            // entity is then filtered through Authorized.
            foreach (var approval in Authorized(context, Tools.doaJ(13824), results.List(WorkspaceApprovalsDAL.List(PackageEntitlements.GetApprovals(context, behavior), behavior, access))))
                yield return approval;
        }
    }
}
