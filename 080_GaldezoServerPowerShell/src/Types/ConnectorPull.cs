/*
 * Pull connector wrapper that adds nothing to Connector except a typed reference to the same API
 * object, returned by its own GetData.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class ConnectorPull : Connector
    {
        private readonly API.Server.V3.ConnectorPull connectorPull;

        #region Constructors

        internal ConnectorPull(API.Server.V3.ConnectorPull value) : base(value) => this.connectorPull = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.ConnectorPull GetData() => connectorPull;

        #endregion Methods
    }
}
