/*
 * Lists OAuth2 grant kinds; each underscored alias equals its joined name, so both spellings give
 * one value.
 */
namespace Galdezo.Server.IdentityProvider.OAuth2 {
    enum GrantType {
        /// <summary>
        /// No member is zero, so a default GrantType matches no name.
        /// </summary>
        AuthorizationCode = 1,
        Authorization_Code = 1,
        RefreshToken = 2,
        Refresh_Token = 2,
        /// <summary>
        /// Password has no alias.
        /// </summary>
        Password = 3,
        ClientCredentials = 4,
        Client_Credentials = 4,
        TokenExchange = 5,
        Token_Exchange = 5
    }
}
