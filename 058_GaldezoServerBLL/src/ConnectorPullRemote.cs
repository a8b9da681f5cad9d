/*
 * Exposes a pull connector whose work runs in a satellite process over RPC. Create, Options,
 * Updates, Get and List pass their arguments to the matching Connector_ call on the
 * RpcSatelliteServer. ConfigType, Features and UseQuery are read from the local provider instance.
 * Content streams are opened through the satellite by content ID.
 */
using Galdezo.Server.Connector;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.Server.BLL
{
    public class ConnectorPullRemote: Galdezo.Server.Connector.ConnectorPull
    {
        readonly Rpc.RpcSatelliteServer m_satellite;
        /// <summary>
        /// The local provider is used only for metadata properties, and none of its query methods
        /// are called here.
        /// </summary>
        readonly Galdezo.Server.Connector.ConnectorPull m_connector;

        public override Type ConfigType => m_connector.ConfigType;
        public override FeatureFlags Features => m_connector.Features;
        public override bool UseQuery => m_connector.UseQuery;

        public ConnectorPullRemote(Rpc.RpcSatelliteServer server, Galdezo.Server.Connector.ConnectorPull provider) 
        {
            m_satellite = server;
            m_connector = provider;
        }

        /// <summary>
        /// The context argument is dropped, so only content.ID reaches the satellite's
        /// "Get_Content" call.
        /// </summary>
        internal Stream OpenContent(ConnectorPackageContext context, Galdezo.Server.Connector.Content content) => m_satellite.Open("Get_Content", content.ID);


        public override Galdezo.Server.Connector.Package Create(Galdezo.Server.Connector.ConnectorContext context, string id, IEnumerable<Galdezo.Server.Connector.Setting> settings)
            => m_satellite.Connector_Create(context, id, settings);

        public override OptionSet Options(Galdezo.Server.Connector.ConnectorContext context, string id) 
            => m_satellite.Connector_Options(context, id);

        public override IEnumerable<ResourceSync> Updates(Galdezo.Server.Connector.ConnectorContext context, IEnumerable<PackageSync> packages, SynchronizeFlags flags = SynchronizeFlags.None)
            => m_satellite.Connector_Updates(context, packages, flags);

        public override Galdezo.Server.Connector.Resource Get(Galdezo.Server.Connector.ConnectorContext context, string id)
            => m_satellite.Connector_Get(context, id);

        /// <summary>
        /// The satellite takes sorting before search, so these two arguments are passed in swapped
        /// order.
        /// </summary>
        public override ResultSet List(Galdezo.Server.Connector.ConnectorContext context, int skip, int top, QueryFilters filters, IEnumerable<string> search, IList<QuerySort> sorting)
            => m_satellite.Connector_List(context, skip, top, filters, sorting, search);

        /// <summary>
        /// The config object is neither stored nor forwarded to the satellite.
        /// </summary>
        public override void Initialize(object config)
        {
        }
    }
}
