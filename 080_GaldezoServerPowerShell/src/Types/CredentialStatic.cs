/*
 * Static credential wrapper that adds no properties to Credential. It keeps a typed reference to
 * the same API object and returns it from GetData.
 */
namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class CredentialStatic : Credential
    {
        private readonly API.CredentialStatic credentialStatic;

        #region Constructors

        internal CredentialStatic(API.CredentialStatic value) : base(value) => this.credentialStatic = value;

        #endregion Constructors

        #region Methods

        internal API.CredentialStatic GetData() => credentialStatic;

        #endregion Methods
    }
}
