using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// The zones this satellite serves.
  /// </summary>
  [RestResource]
  public class Zones : EntitySet<Guid, Zone>
  {
    private static readonly EntityCache<Guid, DAL.Zone, Zone> cache = new EntityCache<Guid, DAL.Zone, Zone>(86400, 8);

    public override Entity Parent => null;

    /// <summary>
    /// Finds a zone by its ID at the primary server.
    /// </summary>
    public static Zone Resolve(EnvironmentContext context, Guid zoneId, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      return Authorize(context, cache.GetOrAdd(DAL.Zones.GetByZone(zoneId, behavior, access)));
    }

    /// <summary>
    /// Finds a zone by its ID at the primary server, as the owner of connectors.
    /// </summary>
    public static Zone Instance(EnvironmentContext context, Guid zoneId, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      return Resolve(context, zoneId, behavior, access);
    }

    /// <summary>
    /// Finds a zone by the satellite's own ID of it.
    /// </summary>
    public static Zone BySatellite(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      return Authorize(context, cache.GetOrAdd(DAL.Zones.Get(id, behavior, access)));
    }

    private static Zone Authorize(EnvironmentContext context, Zone zone)
    {
      if (zone != null && !zone.Authorized(context, "DAL.ZONE.GET"))
        throw new RestAccessDeniedException();
      return zone;
    }

    public override void Add(EnvironmentContext context, Zone entity)
    {
      if (entity.ObjectState != DataObjectState.New)
        throw new ArgumentException("Invalid state", nameof(entity));
      entity.Commit(context, DataObjectState.New);
    }

    public override Zone Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      return BySatellite(context, id, behavior, access);
    }

    public override IEnumerable<Zone> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      foreach (var zone in cache.GetOrAddRange(DAL.Zones.List(behavior, access)))
        if (zone.Authorized(context, "DAL.ZONE.LIST"))
          yield return zone;
    }
  }
}
