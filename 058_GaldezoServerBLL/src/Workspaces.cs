using System;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Provides access to a collection of workspaces.
	/// </summary>
    public class Workspaces : EntitySet<Guid, Workspace>
    {
		private readonly Guid parentGuid;

		/// <summary>
		/// Determines whether the specified action is authorized.
		/// </summary>
        protected internal override Boolean IsAuthorized(EnvironmentContext environment, String action)
        {
            if (action == Galdezo.ProfileAction.Create)
                return false;

            return base.IsAuthorized(environment, action);
        }

		/// <summary>
		/// Gets the workspace collection of the specified zone.
		/// </summary>
        internal static Workspaces Instance(Guid zoneId)
        {
            return Singleton<Guid, Workspaces>.Instance(zoneId, z => new Workspaces(z));
        }
        private static readonly EntityCache<Guid, DAL.Workspace, Workspace> Cache = new EntityCache<Guid, DAL.Workspace, Workspace>(4 * 3600, 256);

		/// <summary>
		/// Gets the entity that contains this entity collection.
		/// </summary>
		protected override IEntity Parent
		{
			get { return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, this.parentGuid, CacheBehavior.Default, CacheAccess.Read); }
		}

		/// <summary>
		/// Class constructor.
		/// </summary>
        private Workspaces(Guid zoneId)
        {
			this.parentGuid = zoneId;

        }

		/// <summary>
		/// Creates a new workspace using the specified identity.
		/// </summary>
		public Workspace Create(String identity)
        {
            var dal = new DAL.Workspace { Identity = identity, Parent = this.parentGuid };
            DAL.Workspaces.Add(dal);
            return Cache.Get(dal);
        }

		/// <summary>
		/// Internal implementation for fetching a specific workspace by its ID.
		/// </summary>
		internal static Workspace GetInternal(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			var workspace = Cache.Get(DAL.Workspaces.Get(id, behavior, access));

			if (workspace == null) return null;

			if (workspace.Authorized(context, Galdezo.ProfileAction.Read) == false)
				throw new RestAccessDeniedException();

			return workspace;
		}

		/// <summary>
		/// Gets the specified workspace by its identity.
		/// </summary>
		public Workspace Get(String identity, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return Cache.Get(DAL.Workspaces.Get(this.parentGuid, identity, behavior, access));
        }
		
		/// <summary>
		/// Gets a specific workspace by its ID.
		/// </summary>
		public override Workspace Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
			var dal = DAL.Workspaces.Get(id, behavior, access);

			if (dal == null)
				return null;

			var parent = Cache.Get(dal);

            if (parent == null || parent.parent.Equals(this.parentGuid) == false)
                return null;

            if (parent.Authorized(context, Galdezo.ProfileAction.Read) == false)
				throw new RestAccessDeniedException();

            return parent;
        }

		/// <summary>
		/// Lists the workspaces of the zone that the context may read.
		/// </summary>
		public override global::System.Collections.Generic.IEnumerable<Workspace> List(EnvironmentContext context, CacheBehavior behavior, CacheAccess access)
		{
			return Authorized(context, Galdezo.ProfileAction.Read, Cache.List(DAL.Workspaces.List(this.parentGuid, behavior, access)));
		}

		/// <summary>
		/// Cleans all workspaces.
		/// </summary>
		public static void Clean(int days)
		{
			DAL.Workspaces.Clean(days, null);
		}

    }
}
