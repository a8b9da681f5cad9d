/*
 * Wraps an API named entity reference in a read-only type, copying its name once at construction
 * after passing the same object to the base EntityRef.
 */
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Types
{
    public class NamedEntityRef : EntityRef
    {
        private readonly string _Name;
        public string Name => _Name;

        internal NamedEntityRef(Galdezo.API.Server.V3.NamedEntityRef impl) : base(impl)
        {
            this._Name = impl.Name;
        }

        internal static NamedEntityRef Construct(Galdezo.API.Server.V3.NamedEntityRef impl)
        {
            // A null source returns null, because the constructor would dereference it.
            if (impl == null)
            {
                return null;
            }
            return new NamedEntityRef(impl);
        }
    }
}
