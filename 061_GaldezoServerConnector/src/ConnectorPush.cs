using System;

namespace Galdezo.Server.Connector
{
    public abstract class ConnectorPush<T> : ConnectorPush where T : class
    {
        public sealed override Type ConfigType => typeof(T);

        public sealed override void Initialize(object config)
        {
            Initialize(config as T);
        }

        protected abstract void Initialize(T config);
    }

    public abstract class ConnectorPush : Connector
    {
        /// <summary>
        /// Updates packages on the remote server to the same state as the Galdezo server.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="id">The identifier of the package, or null if unknown.</param>
        /// <param name="package">The package contents.</param>
        /// <returns>The report of the synchronization.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="package"/> is null.</exception>
        /// <exception cref="ConnectorException">Error occured when synchronizing.</exception>
        /// <exception cref="NotSupportedException">The synchronization is not supported.</exception>
        public abstract SyncReport Update(ConnectorContext context, string id, Package package);
    }
}
