/*
 * Base class for keyed child collections served over REST. Subclasses supply Parent, Get and List,
 * and this class adapts the REST interface calls to them. It unwraps the session into an
 * EnvironmentContextToken, parses string keys into TID and type-checks incoming entities. Add and
 * Remove throw NotSupportedException unless overridden, and the annotations report which
 * operations the current environment may perform.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;

namespace Galdezo.Agent.BLL
{
  [RestResource( Name = "Galdezo.Agent.BLL.EntityCollection" )]
  public abstract class EntityCollection<TID, TEntity>: IRestEntityCollection<TID, TEntity> where TEntity: Entity<TID>
  {
    public abstract Entity Parent { get; }

		public abstract TEntity Get(EnvironmentContextToken context, TID id, CacheBehavior behavior = default, CacheAccess access = default);
		public abstract IEnumerable<TEntity> List( EnvironmentContextToken context, CacheBehavior behavior = default, CacheAccess access = default );

		/// <summary>
		/// With the default Self mode, annotations check only this collection's IsAuthorized. With
		/// the Parent flag, REMOVE and GET also need the parent to allow GET.
		/// </summary>
		protected internal virtual AuthorizationType Authorization => AuthorizationType.Self;
    protected internal virtual bool IsAuthorized( EnvironmentContextToken environment, string action ) => true;

		/// <summary>
		/// Here Parent is the collection's owner, so the owner itself can be the match, unlike in
		/// Entity.Find.
		/// </summary>
		public T Find<T>() where T: Entity
		{
			var parent = Parent;
			if ( parent == null )
				return null;

			var parentType = parent.GetType();
			if ( parentType == typeof( T ) || parentType.IsSubclassOf( typeof( T ) ) )
				return parent as T;

			return parent.Find<T>();
		}

		public virtual void Add( EnvironmentContextToken context, TEntity entity )
		{
			throw new NotSupportedException();
		}

		public void Add( TEntity entity )
		{
			Add( EnvironmentContextToken.Current, entity );
		}

		void IRestEntityCollection.Add( RestRequestContext request, IRestEntity entity )
    {
      var context = request.Session as EnvironmentContextToken;
      
			// An entity of another type is rejected with RestBadRequestException before any Add
			// call is made.
			if ( entity is TEntity te )
			{
				Add( context, te );
				return;
			}

			throw new RestBadRequestException();
    }

    public TEntity Get( TID id, CacheBehavior behavior = default, CacheAccess access = default ) => Get( EnvironmentContextToken.Current, id, behavior, access );

    IRestEntity IRestReadOnlyEntityCollection.Get( RestRequestContext request, string id )
    {
	    var context = request.Session as EnvironmentContextToken;
			// Converts the URL key to TID: Guid.Parse for Guid, the string unchanged for string,
			// and Convert.ChangeType otherwise. For example, "42" becomes 42 for an int key, and a
			// malformed key throws FormatException.
			var keyId = (typeof(TID) == typeof(Guid)) ? (TID)(object)Guid.Parse(id) : (typeof(TID) == typeof(String)) ? (TID)(object)id : (TID)Convert.ChangeType(id, typeof(TID));
			return Get( context, keyId, default, default );
		}

    public IEnumerable<TEntity> List( CacheBehavior behavior = default, CacheAccess access = default ) => List( EnvironmentContextToken.Current, behavior, access );
    /// <summary>
    /// This method casts the session directly, so a session of another type throws
    /// InvalidCastException here. Get instead passes null on.
    /// </summary>
    IEnumerable<IRestEntity> IRestReadOnlyEntityCollection.List( RestRequestContext request ) => List( (EnvironmentContextToken) request.Session );

		public virtual void Remove( EnvironmentContextToken context, TEntity entity )
		{
			throw new NotSupportedException();
		}

		public void Remove( TEntity entity )
		{
			Remove( EnvironmentContextToken.Current, entity );
		}

		void IRestEntityCollection.Remove( RestRequestContext request, IRestEntity entity )
    {
      var context = request.Session as EnvironmentContextToken;
      
			// As with Add, an entity of the wrong type throws RestBadRequestException before
			// Remove runs.
			if ( entity is TEntity te )
			{
				Remove( context, te );
				return;
			}

			throw new RestBadRequestException();
    }

		private static readonly IRestAnnotation[] emptyAnnotations = Array.Empty<IRestAnnotation>();
		protected virtual IEnumerable<IRestAnnotation> GetAnnotations( RestRequestContext request, Type type )
    {
      if ( request.Metadata == ODataMetadataLevel.Full )
      {
        var self = Parent;

        var environment = request.Session as EnvironmentContextToken;

        // The result is the parent's GET answer when the Parent flag is set and a parent exists,
        // and true otherwise. The ADD annotation does not use it.
        var parentAuthorized = ( Authorization & AuthorizationType.Parent ) == AuthorizationType.Parent && self != null
          ? self.Authorized( environment, "GET" )
          : true;

				return new IRestAnnotation[]
        {
          new RestBooleanAnnotation( "galdezo.authorize.remove", parentAuthorized && IsAuthorized( environment, "REMOVE" ) ),
          new RestBooleanAnnotation( "galdezo.authorize.add", IsAuthorized( environment, "ADD" ) ),
          new RestBooleanAnnotation( "galdezo.authorize.get", parentAuthorized && IsAuthorized( environment, "GET" ) ),
        };
      }

      return emptyAnnotations;
    }

    IEnumerable<IRestAnnotation> IRestReadOnlyEntityCollection.GetAnnotations( RestRequestContext request, Type type ) => GetAnnotations( request, type );
  }
}
