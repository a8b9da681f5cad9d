/*
 * Wraps an API resource with a string ID, forwarding name, type, version and state from the
 * wrapped object and returning that same object from GetData.
 */
using APIResource = Galdezo.API.Server.V3.Resource;

namespace Galdezo.Server.PowerShell.Types
{
    public class Resource : Entity<string>
    {
        private readonly APIResource _data;

        public string Name => _data.Name;

        public string Type => _data.Type;

        public API.Server.V3.ResourceVersion Version => _data.Version;

        public API.Server.V3.ResourceState State => _data.State;

        internal Resource(APIResource data) : base(data.ID)
        {
            _data = data;
        }

        internal APIResource GetData()
        {
            return _data;
        }
    }
}
