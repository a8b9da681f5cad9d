/*
 * Push connector wrapper that adds nothing to Connector except a typed reference to the same API
 * object, returned by its own GetData.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class ConnectorPush : Connector
    {
        private readonly API.Server.V3.ConnectorPush connectorPush;

        #region Constructors

        internal ConnectorPush(API.Server.V3.ConnectorPush value) : base(value) => this.connectorPush = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.ConnectorPush GetData() => connectorPush;

        #endregion Methods
    }
}
