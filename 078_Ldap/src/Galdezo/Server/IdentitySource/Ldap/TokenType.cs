/*
 * Picks which token VerifyAuthorizationCode parses: the access token or the ID token.
 */
namespace Galdezo.Server.IdentitySource.Ldap
{
    public enum TokenType
    {
        AccessToken =  0,
        IdToken = 1,
    }
}
