/*
 * Defines a three-level entity hierarchy for the REST layer. The root handles parent navigation,
 * authorization and REST verbs, the keyed level exposes a typed ID, and the top level wraps a data
 * object and checks its state before a commit. REST calls enter through the explicit IRestEntity
 * members, which take the session as an EnvironmentContextToken and check Authorized for the
 * action. They then call the virtual Set, Commit or Delete hooks, which throw
 * NotSupportedException unless a subclass overrides them.
 */
using System;
using System.Collections.Generic;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;

namespace Galdezo.Agent.BLL
{
  [RestResource( Name = "Galdezo.Agent.BLL.Entity" )]
  public abstract class Entity<TID, TDataObject> : Entity<TID> where TDataObject : DataObject<TID>
  {
    protected readonly TDataObject data;
    public override TID ID => data.ID;
    public DataObjectState ObjectState => data.ObjectState;
    public ulong ObjectVersion => data.ObjectVersion;

    protected Entity( TDataObject data )
    {
      this.data = data;
    }

    /// <summary>
    /// The entity cache treats 0 as the same version and a negative result as a cached entity older
    /// than the given data. Both results come from the data object's own comparison.
    /// </summary>
    protected internal virtual int CompareTo( TDataObject data )
    {
      return this.data.CompareTo( data );
    }

    public virtual void Commit( EnvironmentContextToken context, DataObjectState state )
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Refuses ReadOnly objects and passes the current state on to the two-argument Commit, which
    /// throws NotSupportedException by default. Because this override is sealed, Commit() and the
    /// REST Set and Patch commits all pass through this check.
    /// </summary>
    public sealed override void Commit( EnvironmentContextToken context )
    {
      if ( data.ObjectState == DataObjectState.ReadOnly )
        throw new InvalidOperationException( "You cannot commit an object which has not yet been modified." );

      Commit( context, data.ObjectState );
    }
  }
  
  [RestResource( Name = "Galdezo.Agent.BLL.Entity" )]
  public abstract class Entity<TID>: Entity, IRestEntity
  {
    [RestProperty( Key = true )]
    public abstract TID ID { get; }

    /// <summary>
    /// The REST identity is ID.ToString(), so a key of 42 becomes "42".
    /// </summary>
    string IRestEntity.ID => ID.ToString();
  }

  [RestResource( Name = "Galdezo.Agent.BLL.Entity" )]
  public abstract class Entity: IRestEntity
  {
    public abstract Entity Parent { get; }
    /// <summary>
    /// An unkeyed entity reports a null REST ID; the keyed subclass replaces this with its own
    /// implementation.
    /// </summary>
    string IRestEntity.ID => null;
    
    /// <summary>
    /// With the default Parent mode, every check except LIST also needs the parent to allow GET. An
    /// entity with no parent is therefore denied unless a subclass changes this.
    /// </summary>
    protected virtual AuthorizationType Authorization => AuthorizationType.Parent;
    protected virtual bool IsAuthorized( EnvironmentContextToken environment, string action ) => true;

    private static readonly IRestAnnotation[] emptyAnnotations = Array.Empty<IRestAnnotation>();
    /// <summary>
    /// Annotations are built only for full metadata and tell the client whether SET and REMOVE
    /// would pass Authorized. Otherwise one shared empty array is returned.
    /// </summary>
    protected virtual IEnumerable<IRestAnnotation> GetAnnotations( RestRequestContext request )
    {
      if ( request.Metadata == ODataMetadataLevel.Full )
      {
        var environment = request.Session as EnvironmentContextToken;

        return new IRestAnnotation[]
        {
          new RestBooleanAnnotation( "galdezo.authorize.set", Authorized( environment, "SET" ) ),
          new RestBooleanAnnotation( "galdezo.authorize.remove", Authorized( environment, "REMOVE" ) )
        };
      }

      return emptyAnnotations;
    }

    IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations( RestRequestContext request ) => GetAnnotations( request );

    /// <summary>
    /// Starts at the direct parent, not at this entity, and walks up the chain. It returns the
    /// first ancestor of type T or a subclass of T, or null when the chain ends.
    /// </summary>
    public T Find<T>() where T: Entity
    {
      var parent = Parent;
      if (parent == null)
        return null;

      var parentType = parent.GetType();
      if ( parentType == typeof( T ) || parentType.IsSubclassOf( typeof( T ) ) )
        return parent as T;

      return parent.Find<T>();
    }

    protected internal virtual void Set( EnvironmentContextToken context, string segment, IRestEntity input )
    {
      throw new NotSupportedException();
    }

    public bool Authorized( EnvironmentContextToken context, string action )
    {
      var authorization = Authorization;

      var success = false;

      if ( IsAuthorized( context, action ) )
        success = true;

      // For example, a PATCH on a child in Parent mode passes only if the child allows PATCH and
      // its parent allows GET, and so on up through each ancestor in Parent mode. LIST skips this
      // parent check.
      if ( success && ( authorization & AuthorizationType.Parent ) > 0 && !action.Equals( "LIST" ) )
      {
        var parent = Parent;
        if ( parent == null || !parent.Authorized( context, "GET" ) )
          success = false;
      }

      return success;
    }

    /// <summary>
    /// Runs in a fixed order: authorize ADD, apply the segment, commit this entity, then commit the
    /// input if it is an Entity. If Set throws, nothing has been committed.
    /// </summary>
    void IRestEntity.Set( RestRequestContext request, string segment, IRestEntity input )
    {
      var context = request.Session as EnvironmentContextToken;

      if (!Authorized(context, "ADD"))
        throw new RestAccessDeniedException();

      Set( context, segment, input );
      Commit( context );

      if (input is Entity entity)
        entity.Commit(context);
    }
    
    IRestEntity IRestEntity.Patch( RestRequestContext request, RestEntry input )
    {
      var context = request.Session as EnvironmentContextToken;

      if (!Authorized(context, "PATCH"))
        throw new RestAccessDeniedException();

      // Lets the REST entry write its values into this object, then commits and returns the same
      // instance.
      input.Update( this );
      Commit( context );
      return this;
    }

    void IRestEntity.Delete( RestRequestContext request )
    {
      // Passes the session on, or null if the session is not an EnvironmentContextToken.
      Delete( request.Session as EnvironmentContextToken );
    }

    public virtual void Delete( EnvironmentContextToken context )
    {
      throw new NotSupportedException();
    }

    public void Delete()
    {
      Delete( EnvironmentContextToken.Current );
    }

    public virtual void Commit( EnvironmentContextToken context )
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Commit(context) is virtual, so on a data-backed entity this call reaches the sealed state
    /// check.
    /// </summary>
    public void Commit()
    {
      Commit( EnvironmentContextToken.Current );
    }
  }
}
