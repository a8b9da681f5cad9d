using System;

namespace Galdezo.OAuth2
{
    /// <summary>
    /// Registered claim names of a JSON web token (RFC 7519 section 4.1).
    /// </summary>
    public static class JsonWebTokenClaims
    {
        public const String ClaimIssuer = "iss";
        public const String ClaimSubject = "sub";
        public const String ClaimAudience = "aud";
        public const String ClaimExpirationTime = "exp";
        public const String ClaimIssuedAt = "iat";
    }
}
