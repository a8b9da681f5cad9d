using System;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The features a connector supports.
    /// </summary>
    [Flags]
    public enum FeatureFlags
    {
        None = 0,

        /// <summary>
        /// The connector can be created as a pull connector.
        /// </summary>
        IsPull = 1,

        /// <summary>
        /// The connector can be created as a push connector.
        /// </summary>
        IsPush = 2,

        /// <summary>
        /// The connector can keep packages synchronized (<c>ConnectorMethod.Synchronize</c>).
        /// </summary>
        NotifySync = 4,

        /// <summary>
        /// Updates get each known resource by its identifier instead of listing all resources.
        /// </summary>
        SynchronizeGet = 8
    }
}
