/*
 * Lists the calls this server makes on a remote satellite: ping and info exchange, system-update
 * calls named Stage, Validate and Install, and connector queries and pushes. RpcSatelliteServer
 * implements each of them by sending a named remote request.
 */
using Galdezo.Json;
using Galdezo.Json.Rpc;
using Galdezo.Rest;
using Galdezo.Satellite.RPC;
using Galdezo.Server.Connector;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL.Rpc
{
	interface ISatelliteServer
	{
		#region Methods

		string Ping(string echo);

		ServerInformation UpdateInfo(ServerInformation info);

		#region Update

		/// <summary>
		/// hash is optional and defaults to null, and the same applies to Validate and Install.
		/// </summary>
		string SystemUpdate_Stage(Guid id, string version, string streamName, string hash = null);

		string SystemUpdate_Validate(Guid id, string version, string hash = null);

		string SystemUpdate_Install(Guid id, string version, string hash = null);

		#endregion

		#region Connector

		/// <summary>
		/// skip and top page through the results, filters and sorting shape them, and search
		/// defaults to null.
		/// </summary>
		ResultSet Connector_List(Galdezo.Server.Connector.ConnectorContext context, Int32 skip, Int32 top, Galdezo.Server.Connector.QueryFilters filters, IList<QuerySort> sorting, IEnumerable<String> search = null);

		Galdezo.Server.Connector.Package Connector_Create(Galdezo.Server.Connector.ConnectorContext context, String id, IEnumerable<Galdezo.Server.Connector.Setting> settings);

		OptionSet Connector_Options(Galdezo.Server.Connector.ConnectorContext context, String id);

		Galdezo.Server.Connector.Resource Connector_Get(Galdezo.Server.Connector.ConnectorContext context, String id);

		/// <summary>
		/// flags defaults to SynchronizeFlags.None when the caller leaves it out.
		/// </summary>
		IEnumerable<ResourceSync> Connector_Updates(Galdezo.Server.Connector.ConnectorContext context, IEnumerable<PackageSync> packages, SynchronizeFlags flags = SynchronizeFlags.None);

		SyncReport ConnectorPush_Update(Galdezo.Server.Connector.ConnectorContext context, string id, Galdezo.Server.Connector.Package package);

		#endregion
		#endregion
	}
}
