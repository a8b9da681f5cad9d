using System;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// Provides synchronization functionality.
    /// </summary>
    public abstract class Connector
    {
        /// <summary>
        /// Gets the feature flags supported by this object.
        /// </summary>
        public abstract FeatureFlags Features { get; }

        /// <summary>
        /// Gets the type of the configuration.
        /// </summary>
        public abstract Type ConfigType { get; }

        /// <summary>
        /// Initializes this object.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="config"/> does not include required configuration options for the connector.</exception>
        /// <exception cref="InvalidCastException"><paramref name="config"/> cannot be cast to <see cref="ConfigType"/>.</exception>
        public abstract void Initialize(object config);
    }
}
