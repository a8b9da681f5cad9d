/*
 * Sends this agent's calls to a zone's primary server as RPC requests over a WebSocket channel.
 * The connection is opened lazily by the first request and shared through a field guarded by
 * syncRoot. Request opens or reuses that connection under the lock, sends outside it, and
 * reconnects once after a connection error. Availability combines the Supported flag, the
 * WebSocket configuration switch and a 15-minute back-off after a protocol rejection. Network
 * changes drop the connection, and token updates push fresh agent information to the server.
 */
using System.Net;
using System.Net.WebSockets;
using Galdezo.Agent.Config;
using Galdezo.Agent.Rpc;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.Tmb;
using Galdezo.Tmb.Protocols;
using Task = Galdezo.API.ServerAgent.V1.Task;

namespace Galdezo.Agent.BLL
{
    public sealed class Server : IPrimaryServer, IPrimaryServerEvents, IPrimaryServerTasks
    {
        private readonly object syncRoot = new object();
        private readonly Uri uri;
        private readonly Zone zone;
        private volatile RpcStreamClient rpcClient;
        private bool supported;

        static Server()
        {
            // On any network change, Reset is called on the ZoneServer of every listed zone, so
            // the next request there opens a new connection.
            NetworkObserver.NetworkChanged += static () =>
            {
                foreach (Zone zone in Database.Zones.List())
                    zone.ZoneServer.Reset();
            };
        }

        internal Server(Zone zone)
        {
            this.zone = zone;
            uri = WebSocketUri(zone);

            // When the pool's token changes and the server is reachable, the new access token is
            // sent through UpdateInfo; a null token sends a null AccessToken. Failures are only
            // logged, so whoever raises the event never sees an exception.
            zone.ServerPool.TokenUpdated += (_, arg) =>
            {
                try
                {
                    if (Available)
                    {
                        var inventory = Inventory.Get();

                        ((IPrimaryServer)this).UpdateInfo(new AgentInformation
                        {
                            AccessToken = arg.Token?.AccessToken,
                            ID = this.zone.Device,
                            Name = inventory.Name,
                            Version = inventory.Agent.Version,
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, "The access token has been updated but failed to be set on the server agent.", ex);
                }
            };
        }

        public bool Supported
        {
            get => supported;
            // Setting false drops the current client so no later request reuses it; setting true
            // keeps whatever client exists.
            internal set
            {
                supported = value;
                lock (syncRoot)
                {
                    if (!value)
                        rpcClient = null;
                }
            }
        }

        public bool Available
        {
            get
            {
                if (supported)
                {
                    if (Configuration.Zone.WebSocket.Enabled)
                    {
                        // Passes when no back-off is active or its time has run out; for example,
                        // marked unavailable at 10:00 gives false at 10:10 and true again from
                        // 10:15, even though the available flag is still false.
                        if (available || DateTime.UtcNow >= retryAfter)
                        {
                            // Without a device token, ConnectAsync cannot connect, so only an
                            // already connected client counts as available.
                            if (zone.ServerPool.DeviceToken == null)
                            {
                                var client = rpcClient;
                                return client is { State: RpcConnectionState.Connected };
                            }

                            return true;
                        }
                    }
                }

                return false;
            }
            private set
            {
                available = value;
                if (!value)
                {
                    // Starts the 15-minute back-off checked by the getter.
                    retryAfter = DateTime.UtcNow.AddMinutes(15);

                    lock (syncRoot)
                        rpcClient = null;
                }
            }
        }

        internal IPrimaryServerTasks Tasks => this;
        internal IPrimaryServerEvents Events => this;

        /// <summary>
        /// Returns null when there is no device token; Request turns that null into a
        /// RequestCanceled WebException.
        /// </summary>
        private async Task<RpcStreamClient> ConnectAsync()
        {
            var socket = new ClientWebSocket();

            var token = zone.ServerPool.DeviceToken;
            if (token == null)
                return null;

            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);

            await socket.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);

            // Wraps the socket in a Tmb connection and opens the ServerAgent.v1 channel; the RPC
            // client receives a ZoneAgentService for this zone.
            var connection = TmbConnection.Create(new TmbWebSocketProtocol(TmbConnectionDirection.Outgoing, socket));
            try
            {
                var channel = connection.GetChannel("ServerAgent.v1", 255);
                return new RpcStreamClient(RpcConnectionDirection.Outgoing, channel.Stream, new ZoneAgentService(zone), null);
            }
            catch
            {
                // Errors from Close are swallowed so the original exception is the one rethrown.
                try { connection.Close(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Only clears the reference; the next Request opens a fresh connection.
        /// </summary>
        public void Reset()
        {
            lock (syncRoot)
                rpcClient = null;
        }

        private bool available = true;
        private DateTime retryAfter = DateTime.MinValue;
        private T Request<T>(string request) => Request<T>(request, null);
        /// <summary>
        /// Makes at most two sends: a connection error on the first try drops the client and
        /// retries on a new connection, and a second one is rethrown.
        /// </summary>
        private T Request<T>(string request, Dictionary<string, object> parameters)
        {
            int attempt = 0;
            while (true)
            {
                RpcStreamClient client;
                lock (syncRoot)
                {
                    // The connect blocks while holding the lock, so concurrent callers wait for
                    // one connection attempt instead of each opening their own.
                    if (rpcClient == null || rpcClient.State == RpcConnectionState.Disconnected)
                    {
                        try
                        {
                            rpcClient = ConnectAsync().GetAwaiter().GetResult();
                        }
                        catch (WebSocketException ex)
                        {
                            // These codes mean the endpoint does not speak this protocol, so the
                            // server is marked unavailable for 15 minutes; any other WebSocket
                            // error is rethrown with no back-off.
                            if (ex.WebSocketErrorCode is WebSocketError.NotAWebSocket or WebSocketError.UnsupportedProtocol or WebSocketError.UnsupportedVersion)
                            {
                                LogManager.Write(LogLevel.Warning, $"Primary server '{zone.Uri}' doesn't support ServerAgent protocol version 1.0 through WebSocket (Error code: {ex.WebSocketErrorCode}).");
                                Available = false;
                            }

                            throw;
                        }
                    }

                    if (rpcClient == null)
                        throw new WebException("The request was cancelled before it could be sent.", WebExceptionStatus.RequestCanceled);

                    client = rpcClient;
                }

                try
                {
                    // Sent outside the lock, so requests on a connected client do not wait for
                    // each other.
                    return client.Request<T>(request, parameters);
                }
                catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or RpcDisconnectedException)
                {
                    Reset();
                    // Exceptions other than these three types propagate at once, without a retry.
                    if (attempt == 1)
                        throw;
                }

                attempt++;
            }
        }

        /// <summary>
        /// Keeps only the host of the zone URI, dropping its port and path, and uses port 8384 with
        /// path /api/agent/ws; https maps to wss and every other scheme to ws.
        /// </summary>
        private static Uri WebSocketUri(Zone zone)
        {
            var uri = new Uri(zone.Uri);
            return new Uri((uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss://" : "ws://") +
                           uri.GetComponents(UriComponents.Host, UriFormat.Unescaped) +
                           ":8384/api/agent/ws");
        }
        /// <summary>
        /// Parameter keys come from nameof, so renaming a parameter changes the name sent to the
        /// server.
        /// </summary>
        string IPrimaryServer.Ping(string value) => Request<string>(IPrimaryServerMethods.Ping, new Dictionary<string, object>
            {
                [nameof(value)] = value,
            });
        ServerInformation IPrimaryServer.UpdateInfo(AgentInformation inv) => Request<ServerInformation>(IPrimaryServerMethods.UpdateInfo, new Dictionary<string, object>
            {
                ["inv"] = inv,
            });
        int IPrimaryServerEvents.Push(API.ServerAgent.V1.Event[] events) => Request<int>(IPrimaryServerMethods.Push, new Dictionary<string, object>
            {
                [nameof(events)] = events,
            });
        /// <summary>
        /// Sends no parameters, going through the overload that passes null.
        /// </summary>
        int IPrimaryServerTasks.Reset() => Request<int>(IPrimaryServerMethods.Reset);
        API.ServerAgent.V1.Task IPrimaryServerTasks.Get(Guid task) => Request<API.ServerAgent.V1.Task>(IPrimaryServerMethods.TaskGet, new Dictionary<string, object>
            {
                [nameof(task)] = task,
            });
        API.ServerAgent.V1.Task IPrimaryServerTasks.Query(ICollection<string> classes) => Request<API.ServerAgent.V1.Task>(IPrimaryServerMethods.TaskQuery, new Dictionary<string, object>
        {
            [nameof(classes)] = classes,
        });
        int IPrimaryServerTasks.Update(Guid task, int exitcode, int progress, Dictionary<string, object> logging) => Request<int>(IPrimaryServerMethods.TaskUpdate, new Dictionary<string, object>
        {
            [nameof(task)] = task,
            [nameof(exitcode)] = exitcode,
            [nameof(progress)] = progress,
            [nameof(logging)] = logging,
        });
    }
}
