namespace Galdezo.Server.IdentityProvider.OAuth2
{
    /// <summary>
    /// The scopes OpenID Connect defines that a client may ask for without listing them (SupportOpenIdConnect).
    /// </summary>
    internal static class StandardScopes
    {
        internal const string OpenId = "openid";
    }
}
