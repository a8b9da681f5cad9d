/*
 * Wraps a satellite server in the same way; GetData hides the base method, so callers holding a
 * Server reference get the base-typed object.
 */
namespace Galdezo.Server.PowerShell.Types
{
    public class ServerSatellite : Server
    {
        private readonly API.Server.V3.ServerSatellite _data;

        internal ServerSatellite(API.Server.V3.ServerSatellite data) : base(data)
        {
            _data = data;
        }

        internal new API.Server.V3.ServerSatellite GetData()
        {
            return _data;
        }
    }
}
