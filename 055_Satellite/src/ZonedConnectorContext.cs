/*
 * Connector context bound to a zone: it copies the zone, connector and version IDs from a base
 * context, resolves the zone lazily from the cache, and hands access token creation to the primary
 * server client.
 */
using Galdezo.Cache;
using Galdezo.Satellite.BLL;
using System;

/// <summary>
/// This class provides additional functionality to interface with other system resources.
/// </summary>
internal class ZonedConnectorContext : Galdezo.Server.Connector.ConnectorContext {
    private volatile Zone zone;
    private readonly PrimaryServerClient accessor;

    internal PrimaryServerClient Issuer {
        get { return accessor; }
    }

    internal Zone CurrentZone {
        get {
            // The volatile field lets other threads see a resolved zone; two threads may both
            // resolve it, and the last write is kept.
            if ( zone != null )
                return zone;
            return zone = Zones.Resolve( EnvironmentContext.System, ZoneID, CacheBehavior.Valid, CacheAccess.ReadWrite );
        }
    }

    internal ZonedConnectorContext( Galdezo.Server.Connector.ConnectorContext context, PrimaryServerClient accessor ) {
        ZoneID = context.ZoneID;
        ConnectorID = context.ConnectorID;
        ConnectorVersion = context.ConnectorVersion;

        this.accessor = accessor;
    }

    public override string CreateAccessToken( Guid subject, int lifetime = 3600 ) {
        // Returns null when no client was supplied.
        return Issuer?.Connectors.CreateAccessToken( this, subject, lifetime );
    }
}
