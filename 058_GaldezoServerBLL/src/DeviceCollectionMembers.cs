/*
 * Manages which devices belong to one device collection, identified by the owner GUID held in each
 * instance. Add and Remove write or delete membership rows keyed by owner and device ID, after
 * checking "add" or "remove". List reads the member IDs from the data layer and loads the matching
 * devices through the Devices collection of the zone above the owning collection. Get scans that
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace Galdezo.Server.BLL {
  public class DeviceCollectionMembers : EntityCollection<Guid, Device> {

    private Guid owner;

    protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
    /// <summary>
    /// The constructor is private, so this is the only way to obtain an instance; the factory
    /// builds one for the given owner key.
    /// </summary>
    internal static DeviceCollectionMembers Get( Guid owner ) => Galdezo.Common.Singleton<Guid, DeviceCollectionMembers>.Instance( owner, ( c ) => new DeviceCollectionMembers( c ) );

    public override IEntity Parent => Entities.Get<DeviceCollection>( EnvironmentContext.Current?.Elevated, owner );

    private DeviceCollectionMembers( Guid owner ) {
      this.owner = owner;
    }

    public override void Add( EnvironmentContext context, Device entity ) {

      if( !Authorized( context, "add" ) )
        throw new Galdezo.Rest.RestAccessDeniedException( );

      try {

        // Adding a device that is already a member raises a DAL duplicate, which is reported as a
        // Duplicate_Member error.
        DAL.DeviceCollectionMembers.Add( new DAL.DeviceCollectionMember( ) { Parent = owner, Device = entity.ID } );

      } catch( Galdezo.DAL.DalException e ) {
        if( e is Galdezo.DAL.DalDuplicateException )
          throw new Galdezo.Rest.RestDuplicateResourceException( "#Server.Device_Collection.Duplicate_Member" );

        throw;
      }
    }
    public override IEnumerable<Device> List( EnvironmentContext context, Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Default ) {
      return Parent.Find<Zone>( ).Devices.List( context, DAL.DeviceCollectionMembers.List( owner, behavior ), behavior, access );
    }

    public override Device Get( EnvironmentContext context, Guid id, Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Read ) {
      // This is a linear scan over the full member list. It returns null when the device is not a
      // member of this collection, even if the device exists in the zone.
      foreach( var device in List( context, behavior, access ) )
        if( device.ID.Equals( id ) )
          return device;
      return null;
    }

    public override void Remove( EnvironmentContext context, Device entity ) {

      if( !Authorized( context, "remove" ) )
        throw new Galdezo.Rest.RestAccessDeniedException( );

      // Unlike Add, Remove does no exception translation, so any DAL error reaches the caller
      // unchanged.
      DAL.DeviceCollectionMembers.Remove( new DAL.DeviceCollectionMember( ) { Parent = owner, Device = entity.ID } );
    }
  }
}
