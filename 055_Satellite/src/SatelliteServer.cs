/*
 * RPC endpoint for one zone, built from a TMB connection and a zone id, with a settable link to
 * the primary server; the other partial parts of the class rely on all three. UpdateInfo applies
 * the incoming server information to the zone and returns information freshly generated from it.
 */
using System;
using System.Net.NetworkInformation;
using Galdezo.Json;
using Galdezo.Json.Rpc;
using Galdezo.Satellite.BLL;
using Galdezo.Satellite.BLL.Rpc;
using Galdezo.Satellite.RPC;
using Galdezo.Tmb;
using Galdezo.Cache;
using Galdezo.Server.Connector;
using Galdezo.Json.Db;

internal partial class SatelliteServer : RpcEndpoint, ISatelliteServer
{
    private readonly Guid m_zoneId;
    private readonly TmbConnection m_tmb;
    /// <summary>
    /// The constructor does not set this; connector calls pass it along, so it has to be assigned
    /// before any of them.
    /// </summary>
    private PrimaryServerClient m_host;

    internal SatelliteServer(TmbConnection connection, Guid zone) : base()
    {
        m_tmb = connection;
        m_zoneId = zone;
    }

    internal PrimaryServerClient Host
    {
        get { return m_host; }
        set { m_host = value; }
    }

    /// <summary>
    /// Looked up again on every access; nothing is cached in this class.
    /// </summary>
    private Zone ZoneInstance => Database.Zones.Get(EnvironmentContext.System, m_zoneId);

    [Galdezo.Json.Rpc.RpcMethod]
    public string Ping(string echo) => echo;

    [Galdezo.Json.Rpc.RpcMethod]
    public ServerInformation UpdateInfo(ServerInformation info)
    {
        var zone = ZoneInstance;

        zone.Servers.ApplyInformation(info);

        return ServerInfoBuilder.GenerateInformation(zone, true);
    }
}
