/*
 * Wraps an API entity permission, pairing the identity it applies to with its access policy. Both
 * are converted once at construction, and each as cast leaves its field null if the conversion
 * returns a different type.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class Permission : Entity<string>
    {
        private readonly API.Server.V3.EntityPermission _data;

        private readonly Identity _identity;

        private readonly AccessPolicy _policy;

        public Identity Identity => _identity;

        public AccessPolicy AccessPolicy => _policy;

        internal Permission(API.Server.V3.EntityPermission data) : base(data.ID)
        {
            _data = data;
            _identity = Identity.NewEntity(data.Identity) as Identity;
            _policy = Entity.NewEntity(data.Policy) as AccessPolicy;
        }

        internal API.Server.V3.EntityPermission GetData()
        {
            return _data;
        }
    }
}
