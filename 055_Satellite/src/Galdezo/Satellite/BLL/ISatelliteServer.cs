using System;
using System.Collections.Generic;
using Galdezo.Satellite.RPC;
using Galdezo.Server.Connector;

namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// What the primary server calls on the satellite (the server's client for it is RpcSatelliteServer).
    /// </summary>
    internal interface ISatelliteServer
    {
        string Ping(string echo);

        ServerInformation UpdateInfo(ServerInformation info);
    }

    /// <summary>
    /// The connector calls, named "Connector.X" and "ConnectorPush.Update" on the wire.
    /// </summary>
    internal interface ISatelliteServerConnectors
    {
        ResultSet List(ConnectorContext context, int skip, int top, QueryFilters filters, IList<QuerySort> sorting, IEnumerable<string> search = null);

        Package Create(ConnectorContext context, string id, IEnumerable<Galdezo.Server.Connector.Setting> settings);

        OptionSet Options(ConnectorContext context, string id);

        Resource Get(ConnectorContext context, string id);

        IEnumerable<ResourceSync> Updates(ConnectorContext context, IEnumerable<PackageSync> packages, SynchronizeFlags flags = default(SynchronizeFlags));

        IEnumerable<Category> GetCategories(ConnectorContext context);

        IEnumerable<Tag> GetTags(ConnectorContext context);

        SyncReport Update(ConnectorContext context, string id, Package package);

        object Execute(ConnectorContext context, string action, Dictionary<string, object> parameters, ICollection<Galdezo.Server.Connector.Content> contents);
    }

    /// <summary>
    /// The update calls, named "SystemUpdate.X" on the wire.
    /// </summary>
    internal interface ISatelliteServerSystemUpdates
    {
        string Stage(Guid id, string version, string streamName, string hash = null);

        string Validate(Guid id, string version, string hash = null);

        string Install(Guid id, string version, string hash = null);
    }
}
