using System;
 using Galdezo.Server.Connector;

namespace Galdezo.Server.Connector
{
    public class ConnectorContext
    {
        public Guid ConnectorID { get; protected set; }

        /// <summary>
        /// Gets the identifier of the Zone that is active on the server.
        /// </summary>
        public Guid ZoneID { get; protected set; }

        /// <summary>
        /// The version of the connector, continously changes.
        /// </summary>
        public ulong ConnectorVersion { get; protected set; }

        public virtual string CreateAccessToken(Guid resourceId, int expiresAfter = 3600)
        {
            return null;
        }
    }
}
