/*
 * Wraps a primary server; the base keeps the same object, and the new GetData returns it typed as
 * API.Server.V3.ServerPrimary.
 */
namespace Galdezo.Server.PowerShell.Types
{
    public class ServerPrimary : Server
    {
        private readonly API.Server.V3.ServerPrimary _data;

        internal ServerPrimary(API.Server.V3.ServerPrimary data) : base(data)
        {
            _data = data;
        }

        internal new API.Server.V3.ServerPrimary GetData()
        {
            return _data;
        }
    }
}
