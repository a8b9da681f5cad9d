/*
 * Wraps a data-layer device collection record as a REST entity, exposing its name, description,
 * member list and parent zone. Every wake, delete, create and update first passes an authorization
 * check. One collection, whose ID matches DeviceCollections.UniversalDeviceCollection, is treated
 * as virtual: it cannot be created or deleted, and no other collection may take its reserved name.
 * Failures from the data layer are turned into the matching REST exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace Galdezo.Server.BLL {
  public class DeviceCollection : Entity<Guid, Galdezo.Server.DAL.DeviceCollection>, IEntityName {
    [Galdezo.Rest.RestProperty(Required = true, Nullable = false, Searchable = true)]
    public String Name {
      get {
        return data.Name;
      }
      set {
        data.Name = value;
      }
    }

    [Galdezo.Rest.RestProperty(Searchable = true)]
    public String Description {
      get {
        return data.Description;
      }
      set {
        data.Description = value;
      }
    }

    /// <summary>
    /// True only for the single collection whose ID equals the universal collection ID;
    /// IsAuthorized and InternalCommit branch on it.
    /// </summary>
    public Boolean Virtual => ID.Equals( DeviceCollections.UniversalDeviceCollection );

    [Galdezo.Rest.RestProperty]
    public DeviceCollectionMembers Members => DeviceCollectionMembers.Get( data.ID );

    /// <summary>
    /// The zone lookup uses the current environment's elevated context, or null when there is no
    /// current environment, rather than the caller's own context.
    /// </summary>
    public override IEntity Parent => Entities.Get<Zone>( EnvironmentContext.Current?.Elevated, data.Parent );
    internal Guid ParentID { get { return data.Parent; } set { data.Parent = value; } }

    public DeviceCollection( ) : base( new Galdezo.Server.DAL.DeviceCollection( ) ) { }
    internal DeviceCollection( Galdezo.Server.DAL.DeviceCollection c ) : base( c ) { }

    protected override IEnumerable<Galdezo.Rest.IRestAnnotation> GetAnnotations( Galdezo.Rest.RestRequestContext request ) {
      // The assign-policies flag is sent only at full metadata, and reports whether the session
      // passes the "access" check.
      if( request.Metadata == Galdezo.Rest.ODataMetadataLevel.Full )
        yield return new Galdezo.Rest.Annotations.RestBooleanAnnotation( "#Devices.Allow_Assign_Policies", Authorized( request.Session as EnvironmentContext, "access" ) );

      foreach( var a in base.GetAnnotations( request ) )
        yield return a;
    }

    protected internal override bool IsAuthorized( EnvironmentContext environment, String action ) {
      // For the virtual collection, "delete" and "create" are refused here; every other action
      // falls through to the base check.
      if( Virtual ) {
        if( action == "delete" || action == "create" )
          return false;
      }
      return base.IsAuthorized( environment, action );
    }

    [Galdezo.Rest.RestOperation( Type = Galdezo.Rest.RestOperationKind.Action )]
    public Task Wake( Galdezo.Rest.RestRequestContext request ) {
      var context = request.Session as EnvironmentContext;

      if( !Authorized( context, "wake" ) )
        throw new Galdezo.Rest.RestAccessDeniedException( );

      // Waking is not done inline; the DeviceWOL handler builds a task for this collection and
      // that task is returned.
      return TaskHandlers.DeviceWOL.Create( context, this );
    }

    protected override void InternalDelete( EnvironmentContext context ) {

      if( !Authorized( context, "delete" ) )
        throw new Galdezo.Rest.RestAccessDeniedException( );

      try {
        DAL.DeviceCollections.Remove( data.ID );
      } catch( Galdezo.DAL.DalException e ) {
        // A reference failure becomes a REST error naming this collection; any other DAL error is
        // rethrown unchanged.
        if( e is Galdezo.DAL.DalReferencedException )
          throw new Galdezo.Rest.RestResourceReferencedException( Name );

        throw;
      }
    }

    protected internal override void InternalCommit( EnvironmentContext context, Galdezo.DAL.DataObjectState state ) {

      // A new record needs "create" and any other state needs "update", so committing a new
      // virtual collection is always refused.
      if( !Authorized( context, state == Galdezo.DAL.DataObjectState.New ? "create" : "update" ) )
        throw new Galdezo.Rest.RestAccessDeniedException( );

      try {
        if( !Virtual ) {
          // The comparison ignores case, so the reserved name is blocked in any casing for every
          // non-virtual collection.
          if( String.Equals( data.Name, DeviceCollections.UniversalDeviceCollectionName, StringComparison.OrdinalIgnoreCase ) )
            throw new Galdezo.Rest.RestDuplicateResourceException( "#Server.Device_Collection.Reserved_Name" );
        }

        if( state == Galdezo.DAL.DataObjectState.New )
          DAL.DeviceCollections.Add( data );
        else
          DAL.DeviceCollections.Modify( data );
      } catch( Galdezo.DAL.DalException e ) {
        // A duplicate from the data layer is reported with the same reserved-name message as the
        // check above.
        if( e is Galdezo.DAL.DalDuplicateException )
          throw new Galdezo.Rest.RestDuplicateResourceException( "#Server.Device_Collection.Reserved_Name" );

        throw;
      }
    }
  }
}
