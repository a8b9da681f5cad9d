/*
 * Extends the authenticator wrapper for RADIUS by adding the server list read from the API object.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class AuthenticatorRadius : Authenticator
    {
        private readonly API.Server.V3.AuthenticatorRadius authenticatorRadius;

        #region Properties

        /// <summary>
        /// The elements are API AuthenticatorRadiusServer objects, not the wrapper type of the same
        /// name in this namespace. They come straight from the wrapped value on each read.
        /// </summary>
        public API.Server.V3.AuthenticatorRadiusServer[] Servers => authenticatorRadius.Servers;

        #endregion Properties

        #region Constructors

        internal AuthenticatorRadius(API.Server.V3.AuthenticatorRadius value) : base(value) => this.authenticatorRadius = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.AuthenticatorRadius GetData() => authenticatorRadius;

        #endregion Methods
    }
}
