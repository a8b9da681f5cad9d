/*
 * Exposes the credentials of one workspace as an entity set, with one shared instance per
 * workspace id. Get and List both read raw records from the DAL for that workspace, convert them
 * through the shared entity cache, and keep only entries the caller may read. Get returns null
 * when the record is missing, not converted, or belongs to another workspace, but throws access
 * denied when it exists and reading is refused.
 */
namespace Galdezo.Server.BLL {
	using global::System;
	using global::System.Collections.Generic;
	using Galdezo.Common;
	using Galdezo.Rest;
	using Galdezo.Reporting;
	using Galdezo.Cache;
	using Galdezo.Server.Connector;
	using DAL = global::Galdezo.Server.DAL;

	public class WorkspaceCredentials : EntitySet<Guid, WorkspaceCredential> {
		private readonly Guid workspaceId;
		/// <summary>
		/// Returns the existing instance keyed by workspaceId when there is one, so the cache field
		/// below is shared by all callers for that workspace.
		/// </summary>
		internal static WorkspaceCredentials Instance( Guid workspaceId ) => Singleton<Guid, WorkspaceCredentials>.Instance( workspaceId, id => new WorkspaceCredentials( id ) );

		protected override IEntity Parent => Entities.Get<Workspace>(EnvironmentContext.Current?.Elevated, workspaceId, CacheBehavior.Default, CacheAccess.Default); // parent workspace used for access control

		readonly EntityCache<Guid, DAL.WorkspaceCredential, WorkspaceCredential> cache = new EntityCache<Guid, DAL.WorkspaceCredential, WorkspaceCredential>(14400);

		private WorkspaceCredentials( Guid workspaceId ) {
			this.workspaceId = workspaceId;
		}

		protected internal override bool IsAuthorized( EnvironmentContext environment, string action ) {
			// Every action other than create falls through to the base rules.
			if( action == "create" ) return false; // Direct Creation Forbidden
			// default authorization
			return base.IsAuthorized( environment, action ); 
		}

		public override WorkspaceCredential Get( EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default ) {
			// get data first
			var data = DAL.WorkspaceCredentials.Get( workspaceId, id, behavior, access );
			if( data == null ) return null;

			var condition = cache.Get( data );
			if( condition == null ) return null; // entity is not relevant
			if( !condition.WorkspaceID.Equals( workspaceId ) ) return null; // entity disambiguation

			// check authorization
			if( !condition.Authorized( context, "read" ) ) throw new RestAccessDeniedException();

			return condition;
		}

		public override IEnumerable<WorkspaceCredential> List( EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default ) {
			// Unlike Get, entries the caller may not read are dropped from the sequence instead of
			// raising access denied.
			foreach( var credential in Authorized( context, "read", cache.List( DAL.WorkspaceCredentials.List( workspaceId, behavior, access ) ) ) )
				yield return credential;
		}
	}
}
