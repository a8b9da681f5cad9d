using System;
using Galdezo.Cache;
using Galdezo.Rest;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Represents a collection of <see cref="WorkspaceTag"/> entities.
	/// </summary>
	public class WorkspaceItemTags : EntityCollection<Guid, WorkspaceTag>
	{
		/// <summary>
		/// Gets the authorization type for the entity.
		/// </summary>
		protected internal override AuthorizationType Authorization
		{
			get { return AuthorizationType.Self; }
		}

		/// <summary>
		/// Gets the parent entity.
		/// </summary>
		public override IEntity Parent
		{
			get { return parent;  }
		}
		private readonly WorkspaceItem parent;

		/// <summary>
		/// Class constructor.
		/// </summary>
		internal WorkspaceItemTags(WorkspaceItem parent)
        {
            this.parent = parent;
        }

		protected internal override Boolean IsAuthorized(EnvironmentContext environment, String action)
		{
			if (action.Equals(Galdezo.ProfileAction.List) == false) return false;

			return base.IsAuthorized(environment, action);
		}

		/// <summary>
		/// Gets the specified tag for the current workspace.
		/// </summary>
		public override WorkspaceTag Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			Zone zone = null;

			if (context != null)
				zone = context.Zone;

			if(zone == null)
				zone = parent.Find<Zone>();

			var dalTag = zone.Tags.Get(context.Elevated, id, behavior, CacheAccess.Read);

			if (dalTag == null || dalTag.Type != TagType.Workspace)
				return null;

			var tag = new WorkspaceTag(parent, dalTag);

			if (tag.Authorized(context, Galdezo.ProfileAction.Read) == false)
				throw new RestAccessDeniedException();

			return tag;
		}

		/// <summary>
		/// Lists all workspace tags of the workspace item. 
		/// </summary>
		public override IEnumerable<WorkspaceTag> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			var zone = context?.Zone ?? parent.Find<Zone>();
            var tags = DAL.EntityTags.List(this.parent.ItemID, CacheBehavior.Fresh);

			foreach (var dalTag in zone.Tags.List(context.Elevated, tags, CacheBehavior.Fresh, CacheAccess.Read))
			{
				if (dalTag.Type != TagType.Workspace)
					continue;

				var tag = new WorkspaceTag(parent, dalTag);
				
				if (tag.Authorized(context, Galdezo.ProfileAction.List))
					yield return tag;
			}
		}
    }
}
