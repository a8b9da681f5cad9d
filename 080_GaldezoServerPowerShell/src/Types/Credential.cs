/*
 * Base wrapper for API credentials keyed by Guid, exposing name, type, description and username.
 * CredentialStatic and CredentialTemplate derive from it.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class Credential : Entity<Guid>
    {
        private readonly API.Credential credential;

        #region Properties

        public string Name => credential.Name;
        public API.CredentialType Type => credential.Type;
        public string Description => credential.Description;
        /// <summary>
        /// Only the username is surfaced; this type has no property for a password or other secret.
        /// </summary>
        public string Username => credential.Username;

        #endregion Properties

        #region Constructors

        internal Credential(API.Credential value) : base(value.ID) => this.credential = value;

        #endregion Constructors

        #region Methods

        internal API.Credential GetData() => credential;

        #endregion Methods
    }
}
