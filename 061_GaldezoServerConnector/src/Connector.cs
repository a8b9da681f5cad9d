using System;
using System.Collections.Generic;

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

        /// <summary>
        /// Executes a custom action of the connector.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="action">The name of the action.</param>
        /// <param name="parameters">The parameters of the action.</param>
        /// <param name="contents">The contents sent with the action.</param>
        /// <returns>The result of the action, or null if the connector has no such action.</returns>
        public virtual object Execute(ConnectorContext context, string action, Dictionary<string, object> parameters, ICollection<Content> contents)
        {
            return null;
        }
    }
}
