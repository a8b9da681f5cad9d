using System;
using System.Net.WebSockets;
using System.Threading;
using Galdezo.Cache;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Logger;
using Galdezo.Tmb;
using Galdezo.Tmb.Protocols;

namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// The RPC link between a zone and its primary server. The satellite opens it: a WebSocket to the primary's
    /// RPC address (the zone's URL until the primary has told its own), carrying Tmb with an "rpc" channel on
    /// which the primary calls the satellite (SatelliteServer) and the satellite calls the primary
    /// (PrimaryServerClient).
    /// </summary>
    internal sealed class RpcConnection
    {
        private readonly Guid zoneId;
        private readonly object sync = new object();
        private PrimaryServerClient client;
        private RpcClient rpc;

        internal RpcConnection(Guid zoneId)
        {
            this.zoneId = zoneId;
        }

        /// <summary>
        /// Returns the live link on which the primary's calls come in; when there is none and connect is true,
        /// opens it to the given primary server (or, for none, to the zone's URL).
        /// </summary>
        internal PrimaryServerClient EnsureIncoming(Server server, bool connect)
        {
            lock (sync)
            {
                if (client != null && rpc.State == RpcConnectionState.Connected)
                    return client;

                if (!connect)
                    return null;

                var zone = Database.Zones.Get(EnvironmentContext.System, zoneId, CacheBehavior.Fresh, CacheAccess.Read);
                var url = !string.IsNullOrEmpty(server?.Rpc) ? server.Rpc : zone.URL;

                var webSocket = new ClientWebSocket();
                webSocket.Options.SetRequestHeader("Authorization", "Bearer " + zone.Tokens.CreateZoneToken(zone));
                webSocket.ConnectAsync(new Uri(url), CancellationToken.None).GetAwaiter().GetResult();

                var tmb = TmbConnection.Create(new TmbWebSocketProtocol(TmbConnectionDirection.Outgoing, webSocket));
                var stream = tmb.GetChannel("rpc", 0xFF);

                var local = new SatelliteServer(tmb, zoneId);
                rpc = new RpcStreamClient(RpcConnectionDirection.Outgoing, stream.Stream, local);
                client = new PrimaryServerClient(rpc, tmb, zoneId);
                local.Host = client;

                LogManager.Write(LogLevel.Info, "RPC link of zone {0} opened to {1}.", zone.Name, url);
                return client;
            }
        }
    }
}
