/*
 * Exposes one zone as a REST root: its ID is the zone's ZoneId, and its Contents property is
 * captured from the zone once, at construction.
 */
using System;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL {
  [RestResource]
  public class ServiceRootZone : ServiceRoot {
    private readonly Zone zone;

    public override Guid ID {
      get {
        return zone.ZoneId;
      }
    }

    [RestProperty]
    public ZoneContents Contents { get; }

    internal ServiceRootZone(Zone zone) {
      this.zone = zone;
      Contents = zone.Contents;
    }
  }
}
