namespace Galdezo.Server.BLL.Rpc
{
	using global::System;
	using Cache;
	using Contracts;
	using DAL;
	using Json;
	using Json.Feed;
	using Json.Rpc;
	using Json.Rpc.Clients;
	using Galdezo.Server.Connector;
	using Satellite.RPC;
	using global::System.Collections.Generic;
	using global::System.IO;
	using global::System.Net.WebSockets;
	using Tmb;

	/// <summary>
	/// Represents a RPC connection to a primary server.
	/// </summary>
	public class RpcPrimaryServer : RpcServer, IRpcLocalService
	{
		/// <summary>
		/// The TMB connection.
		/// </summary>
		private TmbConnection Tmb { get; set; }

		/// <summary>
		/// Initialize a new instance of the <see cref="RpcPrimaryServer"/> class.
		/// </summary>
		/// <param name="remote">The remote service.</param>
		/// <param name="tmb">The TMB connection.</param>
		internal RpcPrimaryServer(RpcClient remote, TmbConnection tmb)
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

		ServerInformation IRpcLocalService.UpdateInfo(ServerInformation info)
		{
			return null;
		}

		ConnectorConfiguration IRpcLocalService.Connector_GetConfiguration(ConnectorContext context)
		{
			return null;
		}

		string IRpcLocalService.Connector_CreateAccessToken(ConnectorContext context, Guid resource, int expiresAfter)
		{
			return null;
		}

		IEnumerable<ContentSync> IRpcLocalService.Content_Sync(ICollection<Guid> current)
		{
			yield break;
		}

		/// <summary>
		/// Gets a content object.
		/// </summary>
		/// <param name="id">The identifier to receive.</param>
		/// <returns>Returns a content object.</returns>
		public Satellite.RPC.Content Content_Get(Guid id)
		{
			return null;
		}
	}
}
