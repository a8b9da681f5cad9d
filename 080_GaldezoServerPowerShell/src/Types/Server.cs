/*
 * Wraps an API server, forwarding its type, maintenance flag, addresses, version and description
 * from the wrapped object. ServerPrimary and ServerSatellite derive from it and pass the same
 * object to this constructor, so these properties work for both kinds.
 */
using System;
using System.Net;
using APIServer = Galdezo.API.Server.V3.Server;

namespace Galdezo.Server.PowerShell.Types
{
    public class Server : Entity<Guid>
    {
        private readonly APIServer _data;

        public string Name => _data.Name;

        public API.Server.V3.ServerType Type => _data.Type;

        public bool Maintenance => _data.Maintenance;

        public string FQDN => _data.FQDN;

        public IPAddress IP => _data.IP;

        public Version Version => _data.Version;

        public Uri URL => _data.URL;

        public string RPC => _data.RPC;

        public string Description => _data.Description;

        internal Server(APIServer data) : base(data.ID)
        {
            _data = data;
        }

        internal APIServer GetData()
        {
            return _data;
        }
    }
}
