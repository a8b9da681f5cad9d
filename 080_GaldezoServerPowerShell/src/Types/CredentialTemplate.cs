/*
 * Template credential wrapper that adds a Verify flag on top of the base Credential properties.
 */
namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class CredentialTemplate : Credential
    {
        private readonly API.CredentialTemplate credentialTemplate;

        #region Properties

        /// <summary>
        /// The API holds Verify as a number. Zero reads as false and any nonzero value reads as
        /// true; for example, 2 gives true.
        /// </summary>
        public bool Verify { get => credentialTemplate.Verify != 0; }

        #endregion Properties

        #region Constructors

        internal CredentialTemplate(API.CredentialTemplate value) : base(value) => this.credentialTemplate = value;

        #endregion Constructors

        #region Methods

        internal API.CredentialTemplate GetData() => credentialTemplate;

        #endregion Methods
    }
}
