using System;

namespace Galdezo.OAuth2
{
    /// <summary>
    /// Values of the "grant_type" parameter (RFC 6749).
    /// </summary>
    public static class GrantType
    {
        public const String Password = "password";
    }
}
