using System;
using System.Collections.Generic;
using Galdezo.Satellite.RPC;
using Galdezo.Server.Connector;

namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// What the satellite calls on the primary server (served there by RpcLocalPrimaryServer).
    /// </summary>
    internal interface IPrimaryServer
    {
        string Ping(string message);

        ServerInformation UpdateInfo(ServerInformation info);
    }

    internal interface IPrimaryServerConnectors
    {
        ConnectorConfiguration GetConfiguration(ConnectorContext context);

        string CreateAccessToken(ConnectorContext context, Guid uniqueID, int maxAge);
    }

    internal interface IPrimaryServerContent
    {
        Galdezo.Satellite.RPC.Content Get(Guid contentID);

        IEnumerable<ContentSync> Sync(ICollection<Guid> contentIDs);
    }
}
