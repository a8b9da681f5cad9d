/*
 * Base wrapper for API connectors keyed by Guid. It forwards type, method, direction, package
 * type, prefix, description and enabled flag. ConnectorPull and ConnectorPush derive from it.
 */
using System;
using System.Collections;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class Connector : Entity<Guid>
    {
        private readonly API.Server.V3.Connector connector;

        #region Properties

        public string Name => connector.Name;
        public string Type => connector.Type;
        public ConnectorMethod Method => connector.Method;
        public ConnectorDirection Direction => connector.Direction;
        public ConnectorPackageType PackageType => connector.PackageType;
        public string Prefix => connector.Prefix;
        /// <summary>
        /// Nullable: it is null whenever the API object holds no value.
        /// </summary>
        public DateTime? LastRun => connector.LastRun;
        /// <summary>
        /// Rebuilt through Entity.ToHashtable on every access rather than stored once.
        /// </summary>
        public Hashtable Settings => Entity.ToHashtable(connector.Settings);
        public string Description => connector.Description;
        public bool Enabled => connector.Enabled;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Subclasses pass their own API value here, so the base properties read that same object.
        /// </summary>
        internal Connector(API.Server.V3.Connector value) : base(value.ID) => this.connector = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.Connector GetData() => connector;

        #endregion Methods
    }
}
