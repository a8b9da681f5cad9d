using Galdezo.Jwt;

namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// The claim names of the access tokens the satellite issues.
    /// </summary>
    internal static class ApiConstants
    {
        internal const string AccessTokenFieldIssuer = "iss";
        internal const string AccessTokenFieldSubject = "sub";
        internal const string AccessTokenFieldType = "typ";
        internal const string AccessTokenFieldVersion = "ver";
        internal const string AccessTokenFieldAccessToken = "uid";
        internal const string AccessTokenFieldIssuedAt = JwtClaimsSet.IAT;
        internal const string AccessTokenFieldExpiresAt = JwtClaimsSet.EXP;
    }
}
