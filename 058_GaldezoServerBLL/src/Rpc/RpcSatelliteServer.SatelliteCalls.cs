/*
 * Client side of the satellite RPC contract. Every ISatelliteServer method packs its arguments
 * into a dictionary keyed by parameter name, sends it through Remote.Request under a dotted method
 * name, and returns the reply deserialized as the generic type. A TmbConnection passed to the
 * internal constructor carries side channels: RegsiterCacheChannel publishes a local stream under
 * an id, and OpenCacheChannel fetches the stream of another owner's channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Json.Rpc;
using Galdezo.Satellite.RPC;
using Galdezo.Server.Connector;
using Galdezo.Tmb;

namespace Galdezo.Server.BLL.Rpc
{
	public partial class RpcSatelliteServer : RpcServer, ISatelliteServer
	{
		#region Proprieties

		/// <summary>
		/// Set once by the constructor with no null check, so a null connection shows up only as a
		/// NullReferenceException when a channel method runs.
		/// </summary>
		private TmbConnection _tmb;

		private TmbConnection Tmb { get { return _tmb; } set { _tmb = value; } }

		#endregion

		#region Constructors

		internal RpcSatelliteServer(RpcClient client, TmbConnection tmb)
			: base(client)
		{
			Tmb = tmb;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Registers the given stream with the connection under id so that the other side can open
		/// it.
		/// </summary>
		internal void RegsiterCacheChannel(Stream stream, string id)
		{
			Tmb.RegisterChannel(id, stream);
		}

		/// <summary>
		/// Looks up the channel by owner and id, asks for it with
		/// TmbChannel.ChannelDefaultResponse, and hands back its Stream.
		/// </summary>
		internal Stream OpenCacheChannel(string owner, string id)
		{
			return Tmb.GetChannel(owner, id, TmbChannel.ChannelDefaultResponse).Stream;
		}

		#endregion

		#region ISatelliteServer Members

		public string Ping(string echo)
		{
			// Dictionary keys are the names the remote side matches, so renaming a C# parameter is
			// harmless but changing a key string changes the request.
			return Remote.Request<string>("Ping", new Dictionary<string, object> { { "echo", echo } });
		}

		public ServerInformation UpdateInfo(ServerInformation info)
		{
			return Remote.Request<ServerInformation>("UpdateInfo", new Dictionary<string, object> { { "info", info } });
		}

		/// <summary>
		/// The remote method name replaces the C# underscore with a dot, SystemUpdate_Stage
		/// becoming "SystemUpdate.Stage", and a null hash is still sent as a key with a null value.
		/// </summary>
		public string SystemUpdate_Stage(Guid id, string version, string streamName, string hash = null)
		{
			return Remote.Request<string>("SystemUpdate.Stage", new Dictionary<string, object> { { "id", id }, { "version", version }, { "streamName", streamName }, { "hash", hash } });
		}

		public string SystemUpdate_Validate(Guid id, string version, string hash = null)
		{
			return Remote.Request<string>("SystemUpdate.Validate", new Dictionary<string, object> { { "id", id }, { "version", version }, { "hash", hash } });
		}

		public string SystemUpdate_Install(Guid id, string version, string hash = null)
		{
			return Remote.Request<string>("SystemUpdate.Install", new Dictionary<string, object> { { "id", id }, { "version", version }, { "hash", hash } });
		}

		/// <summary>
		/// All six arguments are sent, including a null search; the keys are written in a different
		/// order from the parameters.
		/// </summary>
		public ResultSet Connector_List(Galdezo.Server.Connector.ConnectorContext context, int skip, int top, Galdezo.Server.Connector.QueryFilters filters, IList<QuerySort> sorting, IEnumerable<string> search = null)
		{
			return Remote.Request<ResultSet>("Connector.List", new Dictionary<string, object> { { "context", context }, { "skip", skip }, { "top", top }, { "filters", filters }, { "search", search }, { "sorting", sorting } });
		}

		public Galdezo.Server.Connector.Package Connector_Create(Galdezo.Server.Connector.ConnectorContext context, string id, IEnumerable<Galdezo.Server.Connector.Setting> settings)
		{
			return Remote.Request<Galdezo.Server.Connector.Package>("Connector.Create", new Dictionary<string, object> { { "context", context }, { "id", id }, { "settings", settings } });
		}

		public OptionSet Connector_Options(Galdezo.Server.Connector.ConnectorContext context, string id)
		{
			return Remote.Request<OptionSet>("Connector.Options", new Dictionary<string, object> { { "context", context }, { "id", id } });
		}

		public Galdezo.Server.Connector.Resource Connector_Get(Galdezo.Server.Connector.ConnectorContext context, string id)
		{
			return Remote.Request<Galdezo.Server.Connector.Resource>("Connector.Get", new Dictionary<string, object> { { "context", context }, { "id", id } });
		}

		/// <summary>
		/// The IEnumerable&lt;ResourceSync&gt; type argument tells Request how to read the reply,
		/// and flags is sent even when it is the default None.
		/// </summary>
		public IEnumerable<ResourceSync> Connector_Updates(Galdezo.Server.Connector.ConnectorContext context, IEnumerable<PackageSync> packages, SynchronizeFlags flags = SynchronizeFlags.None)
		{
			return Remote.Request<IEnumerable<ResourceSync>>("Connector.Updates", new Dictionary<string, object> { { "context", context }, { "packages", packages }, { "flags", flags } });
		}

		/// <summary>
		/// Goes to the "ConnectorPush" method group rather than the "Connector" group used by the
		/// other connector calls.
		/// </summary>
		public SyncReport ConnectorPush_Update(Galdezo.Server.Connector.ConnectorContext context, string id, Galdezo.Server.Connector.Package package)
		{
			return Remote.Request<SyncReport>("ConnectorPush.Update", new Dictionary<string, object> { { "context", context }, { "id", id }, { "package", package } });
		}
		#endregion
	}
}
