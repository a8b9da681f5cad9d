using System;
using System.Collections.Generic;
using Galdezo.Json.Rpc;
using Galdezo.Satellite.RPC;

namespace Galdezo.Server.BLL.Rpc.Contracts
{
	/// <summary>
	/// What a server serves over RPC to the server at the other end of a channel.
	/// </summary>
	public interface IRpcLocalService
	{
		#region Methods

		string Ping(string echo);

		ServerInformation UpdateInfo(ServerInformation info);

		ConnectorConfiguration Connector_GetConfiguration(Galdezo.Server.Connector.ConnectorContext context);

		string Connector_CreateAccessToken(Galdezo.Server.Connector.ConnectorContext context, Guid cacheInfoID, int secondsValid);

		Satellite.RPC.Content Content_Get(Guid contentInfoID);

		IEnumerable<ContentSync> Content_Sync(ICollection<Guid> currentContents);
		
		#endregion
	}
}
