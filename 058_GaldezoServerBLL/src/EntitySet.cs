using System;
using System.Collections;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Galdezo.Server.BLL {
#pragma warning disable CS1591

	[RestResource( Name="Galdezo.Server.BLL.EntitySet" )]
	public abstract class EntitySet<TID,TEntity> : IRestEntitySet<TID,TEntity>
	where TEntity : Entity<TID> {

		private static readonly IRestAnnotation[] noAnnotations=new IRestAnnotation[0];
		private static readonly Policy[] emptyPolicies=new Policy[0];

		private struct EntityType {
			public readonly string RequestTypeId;
			public readonly Dictionary<Entity,Policy[][]> Policies;
			internal EntityType( string requestTypeId,Dictionary<Entity,Policy[][]> policies ) => (RequestTypeId,Policies)=(requestTypeId,policies);
		} // EntityType

		protected abstract IEntity Parent {get;}

		/// <summary>
		/// Returns an entity with the specified identifier.
		/// </summary>
		/// <param name="context">the environment context</param>
		/// <param name="id">the requested identifier</param>
		/// <param name="behavior">the cache behavior used when retrieving entities</param>
		/// <param name="access">the cache access used when retrieving entities</param>
		/// <exception cref="EntityNotFoundException">when the requested entity cannot be found</exception>
		/// <returns>the requested entity</returns>
		public abstract TEntity Get(EnvironmentContext context,TID id,CacheBehavior behavior=CacheBehavior.Default,CacheAccess access=CacheAccess.Default);

		/// <summary>
		/// Lists all entities in this entity set.
		/// </summary>
		/// <returns>an enumeration of all the found entities</returns>
		public abstract IEnumerable<TEntity> List(EnvironmentContext context,CacheBehavior behavior=CacheBehavior.Default,CacheAccess access=CacheAccess.Default);

		/// <summary>The type of authorization required in order to access entities in this collection</summary>
		protected internal virtual AuthorizationType Authorization=>AuthorizationType.Self;

		/// <summary>The depth of resources to use when determining authorization</summary>
		protected internal virtual EffectiveDepth AuthorizationDepth=>EffectiveDepth.Top;

		protected TID Parse( string id )
			=>
			typeof(TID)==typeof(Guid)
			? (TID)(object)Guid.Parse(id)
			: typeof(TID)==typeof(string)
			? (TID)(object)id
			: (TID)Convert.ChangeType(id,typeof(TID))
			;

		/// <summary>
		/// Returns a boolean indicating whether or not the session is able to perform the specified action
		/// on this entity set.
		/// </summary>
		/// <param name="environment"></param>
		/// <param name="action"></param>
		protected internal virtual bool IsAuthorized( EnvironmentContext environment,string action ) => true;

		/// <summary>
		/// Finds the first parent with the type specified as a type argument.
		/// </summary>
		/// <typeparam name="T">the type of parent to find</typeparam>
		/// <returns>the first parent with the requested type if any; otherwise <b>null</b></returns>
		public T Find<T>() where T : class, IEntity {
			// Traverses the parent hierarchy and attempts to cast an obtained parent to the object.
			// Returns the first successful cast, if any. Otherwise returns null.
			// WARN: Note that this method may return null.
			IEntity p = Parent;
			while( p!=null ) {
				Type type = p.GetType();
				if( type==typeof(T) || type.IsSubclassOf( typeof(T) ) )
					return p as T;
				p=p.Find<T>();
			}

			return null;
		} // Find


		#region Implementation of IRestEntitySet<TID,TEntity>
		/// <summary>
		/// Returns an entity with the specified identifier.
		/// </summary>
		/// <param name="id">the requested identifier</param>
		/// <exception cref="EntityNotFoundException">when the requested entity cannot be found</exception>
		/// <returns>the requested entity</returns>
		public TEntity Get( TID id,CacheBehavior behavior=CacheBehavior.Default,CacheAccess access=CacheAccess.Default )
			=> Get( EnvironmentContext.Current,id,behavior,access );

		IRestEntity IRestReadOnlyEntityCollection.Get( RestRequestContext request,string id ) {
			EnvironmentContext env = request.Session as EnvironmentContext;
			TEntity entity = Get( env,Parse(id),CacheBehavior.Default,CacheAccess.Default );
			if( entity is Entity<Guid> guidEntity ) env.CacheEntity( guidEntity );
			return entity;
		} // IRestReadOnlyEntityCollection.Get

		/// <summary>
		/// Lists all entities in this entity set.
		/// </summary>
		/// <returns>an enumeration of all the found entities</returns>
		public IEnumerable<TEntity> List( CacheBehavior behavior=CacheBehavior.Default,CacheAccess access=CacheAccess.Default )
			=> List( EnvironmentContext.Current,behavior,access );

		IEnumerable<IRestEntity> IRestReadOnlyEntityCollection.List( RestRequestContext request )
			=> List( request.Session as EnvironmentContext );

		protected virtual IEnumerable<IRestAnnotation> GetAnnotations( RestRequestContext request,Type type ) {
			switch( request.Metadata ) {
			case ODataMetadataLevel.Full:
				IEntity parent = Parent;
				EnvironmentContext env = request.Session as EnvironmentContext;
				return new IRestAnnotation[] {
					new Rest.Annotations.RestBooleanAnnotation( "$readAuthorized",IsAuthorized(env,DAL.Authorization.READ)
						&& ((this.Authorization&AuthorizationType.Self)==0 || env.Authorized(parent,type,this.AuthorizationDepth-1,DAL.Authorization.READ))
						&& ((this.Authorization&AuthorizationType.Parent)!=AuthorizationType.Parent || !(parent is Entity entity) || entity.Authorized(env,this.AuthorizationDepth-1,DAL.Authorization.READ))
						)
				,	new Rest.Annotations.RestBooleanAnnotation( "$writeAuthorized",IsAuthorized(env,DAL.Authorization.WRITE)
						&& ((this.Authorization&AuthorizationType.Self)==0 || env.Authorized(parent,type,this.AuthorizationDepth-1,DAL.Authorization.WRITE))
						)
				};
			default:
				return noAnnotations;
			}
		} // GetAnnotations

		IEnumerable<IRestAnnotation> IRestReadOnlyEntityCollection.GetAnnotations( RestRequestContext request,Type type )
			=> GetAnnotations( request,type );

		IRestEntity IRestEntitySet.Create( RestRequestContext request,Stream stream ) {
			throw new NotImplementedException();
		} // IRestEntitySet.Create

		/// <summary>
		/// Adds an entity to this set.
		/// </summary>
		/// <param name="entity"></param>
		public void Add( TEntity entity ) => Add( EnvironmentContext.Current,entity );

		/// <summary>
		/// Adds an entity to this set.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="entity"></param>
		/// <exception cref="NotImplementedException">if this entity locator does not allow modifications</exception>
		public virtual void Add( EnvironmentContext context,TEntity entity ) {
			throw new NotImplementedException();
		} // Add

		IRestEntity IRestEntitySet.Add( RestRequestContext request,IRestEntity entity ) {
			EnvironmentContext env = request.Session as EnvironmentContext;
			Add( env,entity as TEntity );
			if( entity is Entity<Guid> guidEntity ) ( request.Session as EnvironmentContext ).CacheEntity( guidEntity );
			return entity;
		} // IRestEntitySet.Add

		private static bool ParentAuthorized( EnvironmentContext context,TEntity entity,ref Dictionary<Entity,bool> parentResults ) {
			if( ((entity.Authorization)&AuthorizationType.Parent)==0 ) return true;
			Entity parent = entity.Parent as Entity;
			if( parentResults.TryGetValue( parent,out bool parentAuthorized ) ) return parentAuthorized;
			parentAuthorized=parent.Authorized( context,DAL.Authorization.READ );
			parentResults[parent]=parentAuthorized;
			return parentAuthorized;
		} // ParentAuthorized

		public IEnumerable<TEntity> Authorized( EnvironmentContext context, string action, IEnumerable<TEntity> entities ) {
			// Entities appear unauthorized if
			// a) they are not authorized for the requested action
			// b) they have a parent and that parent isn't authorized
			bool hasParent = action.Equals(DAL.Authorization.EXECUTE)==false;
			Dictionary<Entity,bool> entityParentAuthorized = hasParent ? new Dictionary<Entity,bool>(1) : null;

			// Resources in entities should be filtered if the token is present and the token does not have system access to the server.
			if( context is EnvironmentContextToken e && context.Token is not AccessTokenSystem ) {
				// The zone-level license is only consulted when the zone is enabled.
				bool unauthorized=context.Zone?.Enabled!=true;
				RestCustomEntry entry = Database.Model.CreateEntry( new Dictionary<string,object> {
					{ "token", e.ToEntry() },
					{ "authorization", action }
				} );

				// Ok; so here we shall determine the specific types - we will be checking
				// the response entries against the licenses object - so we need to find
				// the "type" query for each entry.
				Dictionary<Type,EntityType> entryTypes=new Dictionary<Type, EntityType>(1);
				foreach( TEntity entity in entities ) {
					// Quick pre-lookup; check if the entity is at all authorized inside ... don't
					// spend more time evaluating if the entity isn't even authorized.
					if( hasParent && !ParentAuthorized( context,entity,ref entityParentAuthorized ) ) continue;

					// Check if the entity is authorized for the requested action.
					if( !entity.IsAuthorized(context,action) ) continue;

					// If the authorization type is only for the complete object; just
					// return the value.
					if( (entity.Authorization & AuthorizationType.Self)==0 ) {
						yield return entity;
						continue;
					}

					// Convert the entity into a new map entity.
					RestMappedEntry mapped = Database.Model.ToEntry( entity );
					entry.Set( "entity",mapped );

					// Create the EntityType to record this entity type.
					if( !entryTypes.TryGetValue( mapped.NativeType,out EntityType et ) ) {
						// Traverse the object hierarchy until we find the first class
						// with a direct authorization.
						// NOTE: Here the policies are determined per entity type.
						Type basetype = mapped.NativeType;
						while( basetype!=null && basetype!=typeof(Entity) && basetype.GetMethod( "IsAuthorized",BindingFlags.Instance|BindingFlags.DeclaredOnly|BindingFlags.NonPublic )==null )
							basetype=basetype.BaseType;

						entryTypes[mapped.NativeType]=et=new EntityType(
							requestTypeId:(action.ToString() + " " + mapped.NativeType.ToString()),
							policies: basetype==typeof(Entity) ? new Dictionary<Entity,Policy[][]>(1) : null
							);
					}

					// If either we are not checking specific licensing entries; or the query was directly authorized,
					// we shall continue to add the entity.
					if( !unauthorized && !context.Zone.License.OnAuthorization(entry, et.RequestTypeId) ) continue;

					// Add policies record authorized status directly against the values ... locate the
					// full set of policies.
					Entity parentEntity = entity.Parent as Entity;
					EffectiveDepth depth = entity.AuthorizationDepth;
					Policy[] entityPolicies;

					// Do we record the policies per-type along with some invariant?
					if( et.Policies != null ) {
						if( !et.Policies.TryGetValue( parentEntity,out Policy[][] parentPolicies )
							|| ( entityPolicies=parentPolicies[(int)depth]) == null ) {

							entityPolicies = depth==0
								? emptyPolicies
								: parentEntity?.Effective( context,depth-1,CacheBehavior.Valid ).ToArray() ?? emptyPolicies;
							if( !et.Policies.ContainsKey( parentEntity ) ) {
								et.Policies[parentEntity]=new Policy[256][]; // (one for each depth level)
							}

							et.Policies[parentEntity][(int)depth]=entityPolicies;
						}
					} else {
						entityPolicies=entity.Effective( context,depth,CacheBehavior.Valid ).ToArray();
					}

					// Add all policies
					foreach( Policy policy in entityPolicies ) {
						if( policy.Match( entry,et.RequestTypeId ) ) {
							yield return entity;
							break;
						}
					}
				}
			} else if( hasParent ) {
				foreach( TEntity entity in entities ) {
					if( ParentAuthorized( context,entity,ref entityParentAuthorized ) && entity.IsAuthorized( context,action ) )
						yield return entity;
				}
			} else {
				foreach( TEntity entity in entities ) {
					if( entity.IsAuthorized( context,action ) )
						yield return entity;
				}
			}
		} // Authorized
		#endregion
	} // class EntitySet
#pragma warning restore CS1591

} // namespace Galdezo.Server.BLL
