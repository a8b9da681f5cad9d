/*
 * Wraps one RADIUS server entry of an authenticator. It has no Guid, so the server Name is passed
 * to the base as its string key. Address, secret, encryption, port and timing values are each read
 * straight from the API object.
 */
namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class AuthenticatorRadiusServer : Entity<string>
    {
        private readonly API.AuthenticatorRadiusServer authenticatorRadiusServer;

        #region Properties

        public string Name => authenticatorRadiusServer.Name;
        public string Address => authenticatorRadiusServer.Address;
        /// <summary>
        /// Returned as plain text from the API object; this type applies no masking.
        /// </summary>
        public string SharedSecret => authenticatorRadiusServer.SharedSecret;
        public API.RadiusEncryptionType Encryption => authenticatorRadiusServer.Encryption;
        /// <summary>
        /// Unsigned 16-bit value, so it ranges from 0 to 65535.
        /// </summary>
        public ushort Port => authenticatorRadiusServer.Port;
        public int Priority => authenticatorRadiusServer.Priority;
        public int Retry => authenticatorRadiusServer.Retry;
        public int Timeout => authenticatorRadiusServer.Timeout;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// value must not be null, because its Name is read to form the key.
        /// </summary>
        internal AuthenticatorRadiusServer(API.AuthenticatorRadiusServer value) : base(value.Name) => this.authenticatorRadiusServer = value;

        #endregion Constructors

        #region Methods

        internal API.AuthenticatorRadiusServer GetData() => authenticatorRadiusServer;

        #endregion Methods
    }
}
