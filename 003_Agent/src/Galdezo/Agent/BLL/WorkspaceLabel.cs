/*
 * Exposes one label row of a workspace as a read-only REST entity with name, color, description
 * and an icon.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Rest;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL
{
    public class WorkspaceLabel:Entity<Guid>
    {
        protected readonly Galdezo.Agent.DAL.WorkspaceLabel data;
        protected readonly Workspace parent;
        private readonly ContentRef _iconRef;
        public override Guid ID => data.ID;
        /// <summary>
        /// Resolved on every read through the workspace's parent Zone under the system token, using
        /// the ref built once in the constructor.
        /// </summary>
        [RestProperty]
        public Content Icon => (parent.Parent as Zone).Contents.Get(EnvironmentContextToken.System, _iconRef);
        [RestProperty]
        public string Name => data.Name;
        [RestProperty]
        public string Color => data.Color;
        [RestProperty]
        public string Description => data.Description;
        protected override AuthorizationType Authorization => AuthorizationType.Self;
        public override Entity Parent => parent;
        protected WorkspaceLabel(Workspace parent, Galdezo.Agent.DAL.WorkspaceLabel data):base()
        {
            this.parent = parent;
            this.data = data;
            _iconRef = EntityRef.Create(data.Icon);
        }
        /// <summary>
        /// Update and Remove are always denied; other actions use the base rules.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            if (action.Equals(BLL.Authorization.Update) || action.Equals(BLL.Authorization.Remove))
                return false;
            return base.IsAuthorized(environment, action);
        }
        /// <summary>
        /// Yields nothing when the constructor produced no icon ref, otherwise exactly that one
        /// ref.
        /// </summary>
        internal IEnumerable<ContentRef> GetIconRefs(ExecuteContext context,bool keepSampleChild)
        {
            if(_iconRef == null)
                return [];
            return [_iconRef];
        }
        /// <summary>
        /// Labels have no own storage step; committing saves the whole parent workspace.
        /// </summary>
        public override void Commit(EnvironmentContextToken context)
        {
            parent.Commit(context);
        }
    }
}
