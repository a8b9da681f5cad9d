/*
 * Script access policy wrapper that adds no properties. It holds a typed reference to the object
 * the base wraps and returns it from GetData. Script itself comes from the base AccessPolicy.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class AccessPolicyScript : AccessPolicy
    {
        private readonly API.Server.V3.AccessPolicyScript accessPolicyScript;

        #region Constructors

        internal AccessPolicyScript(API.Server.V3.AccessPolicyScript value) : base(value) => this.accessPolicyScript = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.AccessPolicyScript GetData() => accessPolicyScript;

        #endregion Methods
    }
}
