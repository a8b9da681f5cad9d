/*
 * Wraps an API authenticator for PowerShell output. Each property reads straight from the wrapped
 * object, so it reflects that object's current values, and GetData hands the same instance back to
 * internal callers.
 */
using System;
using APIAuthenticator = Galdezo.API.Server.V3.Authenticator;

namespace Galdezo.Server.PowerShell.Types
{
    public class Authenticator : Entity<Guid>
    {
        private readonly APIAuthenticator _data;

        public string Name => _data.Name;

        public bool Enabled => _data.Enabled;

        public string Identifier => _data.Identifier; 

        public string Type => _data.Type;

        public API.Server.V3.AuthenticatorAuthType AuthType => _data.AuthType;

        public string Description => _data.Description;

        internal Authenticator(APIAuthenticator data) : base(data.ID)
        {
            _data = data;
        }

        internal APIAuthenticator GetData()
        {
            return _data;
        }
    }
}
