/*
 * Links an identity source to an authenticator, keyed by Guid, with prefix and suffix strings.
 * Unlike most wrappers here, the authenticator and both references are returned as raw API types
 * rather than converted to wrappers.
 */
using System;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class IdentitySourceAuthenticator : Entity<Guid>
    {
        private readonly API.Server.V3.IdentitySourceAuthenticator identitySourceAuthenticator;

        #region Properties

        /// <summary>
        /// Authenticator is the full API object, while AuthenticatorRef is its reference form. Both
        /// are read from the wrapped value on each access.
        /// </summary>
        public API.Server.V3.Authenticator Authenticator => identitySourceAuthenticator.Authenticator;
        public API.Server.V3.EntityRef AuthenticatorRef => identitySourceAuthenticator.AuthenticatorRef;
        public API.Server.V3.EntityRef IdentitySourceRef => identitySourceAuthenticator.IdentitySourceRef;
        public string Prefix => identitySourceAuthenticator.Prefix;
        public string Suffix => identitySourceAuthenticator.Suffix;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// value must not be null, because its ID is read before the field is set.
        /// </summary>
        internal IdentitySourceAuthenticator(API.Server.V3.IdentitySourceAuthenticator value) : base(value.ID) => this.identitySourceAuthenticator = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.IdentitySourceAuthenticator GetData() => identitySourceAuthenticator;

        #endregion Methods
    }
}
