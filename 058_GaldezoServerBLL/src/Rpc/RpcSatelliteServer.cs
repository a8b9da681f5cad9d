namespace Galdezo.Server.BLL.Rpc
{
	using global::System;
	using global::System.Collections.Generic;
	using Cache;
	using DAL;
	using Json;
	using Json.Feed;
	using Json.Rpc;
	using Json.Rpc.Clients;
	using Galdezo.Server.Connector;
	using Satellite.RPC;
	using global::System.IO;
	using Contracts;
	using Tmb;

	/// <summary>
	/// Represents a satellite service.
	/// </summary>
	public partial class RpcSatelliteServer : RpcServer, IRpcSatelliteService
	{
#if RPCSATELLITESERVER_COPIES
		// The TMB connection, the constructor, Ping and UpdateInfo are built from RpcSatelliteServer.SatelliteCalls.cs,
		// which calls the satellite for them; this file adds the local service members and Open.
		/// <summary>
		/// The associated TMB instance.
		/// </summary>
		private TmbConnection Tmb { get; }

		/// <summary>
		/// Initialize a new instance of the <see cref="RpcSatelliteServer"/> class.
		/// </summary>
		/// <param name="remote">The remote service.</param>
		/// <param name="tmb">The TMB connection.</param>
		internal RpcSatelliteServer(RpcClient remote, TmbConnection tmb)
			: base(remote)
		{
			this.Tmb = tmb;
		}

		/// <summary>
		/// Pings the server.
		/// </summary>
		/// <param name="echo">The value to receive.</param>
		/// <returns>Returns the given value.</returns>
		public string Ping(string echo)
		{
			return this.Remote.Request<string>("Ping", new Dictionary<string, dynamic>
			{
				{ "echo", echo }
			});
		}

		/// <summary>
		/// Updates local server information.
		/// </summary>
		/// <param name="info">The information to update.</param>
		/// <returns>Returns the information.</returns>
		public ServerInformation UpdateInfo(ServerInformation info)
		{
			return null;
		}
#endif

		ConnectorConfiguration IRpcLocalService.Connector_GetConfiguration(ConnectorContext context)
		{
			return null;
		}

		string IRpcLocalService.Connector_CreateAccessToken(ConnectorContext context, Guid resource, int expiresAfter)
		{
			return null;
		}

		Satellite.RPC.Content IRpcLocalService.Content_Get(Guid id)
		{
			return null;
		}

		IEnumerable<ContentSync> IRpcLocalService.Content_Sync(ICollection<Guid> current)
		{
			return null;
		}

		/// <summary>
		/// Opens a stream to the remote service.
		/// </summary>
		/// <param name="type">The message type.</param>
		/// <param name="name">The message name.</param>
		/// <returns>Returns a read-write stream.</returns>
		public Stream Open(string type, string name)
		{
			// Create new tmb channel
			return this.Tmb.GetChannel(type, name, TmbChannel.ChannelDefaultResponse).Stream;
		}
	}
}
