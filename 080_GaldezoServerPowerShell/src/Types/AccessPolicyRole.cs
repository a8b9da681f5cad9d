/*
 * Extends the access-policy wrapper for role policies. It keeps its own typed reference to the
 * same API object, so GetData here returns the role type.
 */
using Galdezo.API.Server.V3;
using System.Linq;

namespace Galdezo.Server.PowerShell.Types
{
    public class AccessPolicyRole : AccessPolicy
    {
        private readonly API.Server.V3.AccessPolicyRole accessPolicyRole;

        #region Properties

        /// <summary>
        /// Each read builds a new array copy. When the API list is null, it returns an empty array,
        /// so callers never get null.
        /// </summary>
        public string[] Privileges => accessPolicyRole.Privileges?.ToArray() ?? new string[] { };

        #endregion Properties

        #region Constructors

        internal AccessPolicyRole(API.Server.V3.AccessPolicyRole value) : base(value) => this.accessPolicyRole = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.AccessPolicyRole GetData() => accessPolicyRole;

        #endregion Methods
    }
}
