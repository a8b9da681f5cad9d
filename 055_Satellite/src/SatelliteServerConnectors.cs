/*
 * Serves connector RPC calls for the zone. Each call wraps the caller's context with the
 * primary-server link, resolves the zone's connector as the needed type and forwards the call to
 * it. GetConnector rejects zones without connector support. When the local connector is missing or
 * older than the requested version, it fetches the configuration from the primary server, saves it
 * into the zone and loads the connector again.
 */
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json.Db;
using Galdezo.Json.Rpc;
using Galdezo.Satellite.BLL;
using Galdezo.Satellite.RPC;
using Galdezo.Server.Connector;
using Galdezo.Tmb;

partial class SatelliteServer : ISatelliteServerConnectors
{
    /// <summary>
    /// A new wrapper is built per call, and the forwarding methods build a second one from the
    /// original context, since GetConnector does not hand its wrapper back.
    /// </summary>
    private ZonedConnectorContext RpcContext(ConnectorContext context) => new ZonedConnectorContext(context, Host);

    private T GetConnector<T>(ConnectorContext context) where T : Galdezo.Satellite.BLL.Connector
    {
        // The wrapped context replaces the parameter, so the configuration request to the primary
        // server also receives the zoned context.
        context = RpcContext(context);

        var zone = ZoneInstance;

        if (!zone.ConnectorSupport)
        {
            throw new System.SystemException(StringHasher.Unhash("8D33B156F9DB8FF33ECA37", 0));
        }

        var connector = zone.Connectors.Get(context.ConnectorID);
        // A missing connector gives a null version, so the comparison is false and the refresh
        // runs. For example, stored version 5 with requested 4 is returned as is, while stored 3
        // with requested 4 triggers a refresh.
        if(connector?.Version >= context.ConnectorVersion)
            return connector as T;

        // Overwrites the zone's stored configuration for this connector id with what the primary
        // server returns for this context.
        zone.Connectors.SaveConfiguration(context.ConnectorID, Host.Connectors.GetConfiguration(context));

        return zone.Connectors.Get(context.ConnectorID) as T;
    }

    /// <summary>
    /// A null search becomes an empty array. Note that search is passed before sorting, the reverse
    /// of this method's own parameter order.
    /// </summary>
    [Galdezo.Json.Rpc.RpcMethod(Prefix = "Connector")] ResultSet ISatelliteServerConnectors.List(ConnectorContext context, int skip, int top, QueryFilters filters, IList<QuerySort> sorting, IEnumerable<string> search = null) => GetConnector<Galdezo.Satellite.BLL.ConnectorPull>(context)?.ListResults(RpcContext(context), skip, top, filters, search ?? new string[0], sorting);

    [Galdezo.Json.Rpc.RpcMethod(Prefix = "Connector")] Package ISatelliteServerConnectors.Create(ConnectorContext context, string id, IEnumerable<Galdezo.Server.Connector.Setting> settings) => GetConnector<Galdezo.Satellite.BLL.ConnectorPull>(context)?.CreatePackage(RpcContext(context), id, settings);

    [Galdezo.Json.Rpc.RpcMethod(Prefix = "Connector")] OptionSet ISatelliteServerConnectors.Options(ConnectorContext context, string id) => GetConnector<Galdezo.Satellite.BLL.ConnectorPull>(context)?.GetOptions(RpcContext(context), id);

    [Galdezo.Json.Rpc.RpcMethod(Prefix = "Connector")] Resource ISatelliteServerConnectors.Get(ConnectorContext context, string id) => GetConnector<Galdezo.Satellite.BLL.ConnectorPull>(context)?.GetResource(RpcContext(context), id);

    [Galdezo.Json.Rpc.RpcMethod(Prefix = "Connector")] IEnumerable<ResourceSync> ISatelliteServerConnectors.Updates(ConnectorContext context, IEnumerable<PackageSync> packages, SynchronizeFlags flags = default(SynchronizeFlags)) => GetConnector<Galdezo.Satellite.BLL.ConnectorPull>(context)?.GetUpdates(RpcContext(context), packages, flags);

    [Galdezo.Json.Rpc.RpcMethod(Prefix = "Connector")] IEnumerable<Category> ISatelliteServerConnectors.GetCategories(ConnectorContext context) => GetConnector<Galdezo.Satellite.BLL.ConnectorPull>(context)?.ListCategories(RpcContext(context));

    [Galdezo.Json.Rpc.RpcMethod(Prefix = "Connector")] IEnumerable<Tag> ISatelliteServerConnectors.GetTags(ConnectorContext context) => GetConnector<Galdezo.Satellite.BLL.ConnectorPull>(context)?.ListTags(RpcContext(context));

    /// <summary>
    /// Update is the only call that needs a push connector, and it is exposed under its own prefix.
    /// </summary>
    [Galdezo.Json.Rpc.RpcMethod(Prefix = "ConnectorPush")] SyncReport ISatelliteServerConnectors.Update(ConnectorContext context, string id, Package package) => GetConnector<Galdezo.Satellite.BLL.ConnectorPush>(context)?.UpdatePackage(RpcContext(context), id, package);

    /// <summary>
    /// Execute accepts any connector type, so it works for both pull and push connectors.
    /// </summary>
    [Galdezo.Json.Rpc.RpcMethod(Prefix = "Connector")] object ISatelliteServerConnectors.Execute(ConnectorContext context, string action, Dictionary<string, object> parameters, ICollection<Galdezo.Server.Connector.Content> contents) => GetConnector<Galdezo.Satellite.BLL.Connector>(context)?.ExecuteWith(RpcContext(context), action, parameters, contents);
}
