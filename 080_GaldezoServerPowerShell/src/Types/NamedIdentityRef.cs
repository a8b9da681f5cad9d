/*
 * Wraps an API named identity reference in a read-only type, copying its name and display name
 * once at construction after passing the same object to the base IdentityRef.
 */
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Types
{
    public class NamedIdentityRef : IdentityRef
    {
        private readonly string _Name;
        public string Name => _Name;

        private readonly string _DisplayName;
        public string DisplayName => _DisplayName;

        internal NamedIdentityRef(Galdezo.API.Server.V3.NamedIdentityRef impl) : base(impl)
        {
            this._Name = impl.Name;
            this._DisplayName = impl.DisplayName;
        }

        internal static NamedIdentityRef Construct(Galdezo.API.Server.V3.NamedIdentityRef impl)
        {
            // A null source returns null, because the constructor reads impl.Name and would throw.
            if (impl == null)
            {
                return null;
            }
            return new NamedIdentityRef(impl);
        }
    }
}
