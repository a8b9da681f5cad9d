namespace Galdezo.Server.BLL.Rpc
{
	using Json.Rpc;
	using Tmb;
	using Json.Rpc.Clients;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Net.WebSockets;
	using global::System.Threading;

	/// <summary>
	/// Represents a server channel.
	/// </summary>
	static class ServerChannel
	{
		/// <summary>
		/// The locking object.
		/// </summary>
		private static readonly object Lock = new object();

		/// <summary>
		/// The list of known connections.
		/// </summary>
		private static readonly Dictionary<Guid, RpcServer> Connections = new Dictionary<Guid, RpcServer>(4);

		/// <summary>
		/// Creates a connection to a server.
		/// </summary>
		/// <param name="direction">The connection direction.</param>
		/// <param name="server">The server to receive.</param>
		/// <param name="websocket">The client websocket.</param>
		/// <returns>Returns the connection.</returns>
		internal static RpcPrimaryServer Create(RpcConnectionDirection direction, ServerPrimary server, WebSocket websocket)
		{
			var type = direction == RpcConnectionDirection.Incoming ? TmbConnectionDirection.Incoming : TmbConnectionDirection.Outgoing;
			var protocol = new Tmb.Protocols.TmbWebSocketProtocol(type, websocket);

			var tmb = TmbConnection.Create(protocol);
			var stream = direction == RpcConnectionDirection.Outgoing ? tmb.GetChannel("rpc", 0xFF) : tmb.CreateChannel("rpc");
			var remote = new RpcStreamClient(direction, stream.Stream, new RpcLocalPrimaryServer(tmb, server.ParentID, server.ID));
			var rpc = new RpcPrimaryServer(remote, tmb);

			lock (ServerChannel.Lock)
			{
				ServerChannel.Connections[server.ID] = rpc;
			}

			return rpc;
		}

		/// <summary>
		/// Creates a connection to a server.
		/// </summary>
		/// <param name="direction">The connection direction.</param>
		/// <param name="server">The server to receive.</param>
		/// <param name="websocket">The client websocket.</param>
		/// <returns>Returns the connection.</returns>
		internal static RpcSatelliteServer Create(RpcConnectionDirection direction, ServerSatellite server, WebSocket websocket)
		{
			var type = direction == RpcConnectionDirection.Incoming ? TmbConnectionDirection.Incoming : TmbConnectionDirection.Outgoing;
			var protocol = new Tmb.Protocols.TmbWebSocketProtocol(type,  websocket);

			var tmb = TmbConnection.Create(protocol);
			var stream = direction == RpcConnectionDirection.Outgoing ? tmb.GetChannel("rpc", 0xFF) : tmb.CreateChannel("rpc");
			var remote = new RpcStreamClient(direction, stream.Stream, new RpcLocalPrimaryServer(tmb, server.ParentID, server.ID));
			var rpc = new RpcSatelliteServer(remote, tmb);

			lock (ServerChannel.Lock)
			{
				ServerChannel.Connections[server.ID] = rpc;
			}

			return rpc;
		}

		/// <summary>
		/// Creates a connection to a server.
		/// </summary>
		/// <param name="server">The server to receive.</param>
		/// <returns>Returns the server connection.</returns>
		private static RpcPrimaryServer CreateConnection(ServerPrimary server)
		{
			var uri = new Uri(server.RPC);
			var webSocket = new ClientWebSocket();

			var token = Database.System.Tokens.Server(server, 900);

			webSocket.Options.SetRequestHeader("Authorization", "Bearer " + token);
			webSocket.ConnectAsync(uri, CancellationToken.None).GetAwaiter().GetResult();

			return ServerChannel.Create(RpcConnectionDirection.Outgoing, server, webSocket);
		}

		/// <summary>
		/// Creates a connection to a server.
		/// </summary>
		/// <param name="server">The server to receive.</param>
		/// <returns>Returns the server connection.</returns>
		private static RpcSatelliteServer CreateConnection(ServerSatellite server)
		{
			var uri = new Uri(server.RPC);
			var zone = server.Parent as Zone;
			var webSocket = new ClientWebSocket();

			var tokenManager = zone.Tokens;
			var primaryServer = new DAL.Server {ID = Database.ServerID, Parent = Database.System.ID};

			var token = tokenManager.Server(new ServerPrimary(primaryServer), 900);

			webSocket.Options.SetRequestHeader("Authorization", "Bearer  " + token);
			webSocket.ConnectAsync(uri, CancellationToken.None).GetAwaiter().GetResult();

			return ServerChannel.Create(RpcConnectionDirection.Outgoing, server, webSocket);
		}

		/// <summary>
		/// Gets a connection.
		/// </summary>
		/// <param name="server">The server to receive.</param>
		/// <returns>Returns the specified connection.</returns>
		internal static RpcPrimaryServer Get(ServerPrimary server)
		{
			// Locate known connection
			RpcServer rpc;

			lock (ServerChannel.Lock)
			{
				ServerChannel.Connections.TryGetValue(server.ID, out rpc);
				rpc = rpc as RpcPrimaryServer;

				if (rpc == null || rpc.State == RpcConnectionState.Disconnected)
				{
					rpc = ServerChannel.CreateConnection(server);
				}

				// Return connection
				return rpc as RpcPrimaryServer;
			}
		}

		/// <summary>
		/// Gets a connection.
		/// </summary>
		/// <param name="server">The server to receive.</param>
		/// <returns>Returns the specified connection.</returns>
		internal static RpcSatelliteServer Get(ServerSatellite server)
		{
			// Locate known connection
			RpcServer rpc;

			lock (ServerChannel.Lock)
			{
				ServerChannel.Connections.TryGetValue(server.ID, out rpc);
				rpc = rpc as RpcSatelliteServer;

				if (rpc == null || rpc.State == RpcConnectionState.Disconnected)
				{
					rpc = ServerChannel.CreateConnection(server);
				}

				// Return connection
				return rpc as RpcSatelliteServer;
			}
		}
	}
}
