/*
 * Exposes a context over REST as a child of a workspace, passing its ID, name and priority
 * straight through and adding a primary flag fixed at construction.
 */
using System;

using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class WorkspaceContext : Entity<Guid>
    {
        private readonly Workspace workspace;
        private readonly Context context;
        private readonly bool primary;

        /// <summary>
        /// The ID is the context's own, so one context shown under several workspaces keeps the
        /// same ID in each.
        /// </summary>
        [RestProperty]
        public override Guid ID => context.ID;

        [RestProperty(Searchable = true)]
        public string Name => context.Name;

        [RestProperty]
        public int Priority => context.Priority;

        [RestProperty]
        public bool Primary => primary;

        public override IEntity Parent => workspace;

        internal WorkspaceContext(Workspace workspace, Context context, bool primary = false)
        {
            this.workspace = workspace;
            this.context = context;
            this.primary = primary;
        }
    }
}
