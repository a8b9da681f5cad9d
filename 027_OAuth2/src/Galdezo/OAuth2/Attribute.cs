using System;

namespace Galdezo.OAuth2
{
    /// <summary>
    /// Names of the members of OAuth2 token requests and responses (RFC 6749).
    /// </summary>
    public static class Attribute
    {
        public const String Grant = "grant_type";
        public const String AccessToken = "access_token";
        public const String RefreshToken = "refresh_token";
        public const String IDToken = "id_token";
        public const String TokenType = "token_type";
        public const String ExpiresIn = "expires_in";
    }
}
