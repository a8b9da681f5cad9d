/*
 * Wraps a JSON web token and exposes its OpenID Connect claims as typed properties that read from
 * and write to the token's claim dictionary directly. The constructor that takes a token checks
 * that five required claims (audience, expiration, issued-at, issuer and subject) exist with
 * non-null values, and throws InvalidDataException otherwise. Required string claims are read with
 * ToString and timestamps with Convert.ToInt64, while optional claims come back as null when they
 * are absent or are not strings.
 */
using Galdezo.Json;
using Galdezo.Jwt;
using System;
using System.IO;

namespace Galdezo.OAuth2
{
    /// <summary>
    /// Serves as the token for OpenID connect. This acts as a transaction
    /// authentication token between Galdezo and third party applications. 
    /// </summary>
    public class IDToken
    {
        /// <summary>
        /// (Required) Associated the token with the OpenID connect token.
        /// </summary>
        private readonly Jwt.JsonWebToken Token;

        /// <summary>
        /// Reads the claim without a presence check, relying on the constructor having rejected
        /// tokens that lack an audience.
        /// </summary>
        public string Audience
        {
            get { return Token.Claims[JsonWebTokenClaims.ClaimAudience].ToString(); }
            set { Token.Claims[JsonWebTokenClaims.ClaimAudience] = value; }
        }

        /// <summary>
        /// Convert.ToInt64 accepts any numeric claim type or a numeric string, so a stored 3600.0
        /// reads as 3600, while a non-numeric string throws FormatException.
        /// </summary>
        public long Expiration
        {
            get { return Convert.ToInt64(Token.Claims[JsonWebTokenClaims.ClaimExpirationTime]); }
            set { Token.Claims[JsonWebTokenClaims.ClaimExpirationTime] = value; }
        }

        public long IssuedAt
        {
            get { return Convert.ToInt64(Token.Claims[JsonWebTokenClaims.ClaimIssuedAt]); }
            set { Token.Claims[JsonWebTokenClaims.ClaimIssuedAt] = value; }
        }

        public string IssuerIdentifier
        {
            get { return Token.Claims[JsonWebTokenClaims.ClaimIssuer].ToString(); }
            set { Token.Claims[JsonWebTokenClaims.ClaimIssuer] = value; }
        }

        public string SubjectIdentifier
        {
            get { return Token.Claims[JsonWebTokenClaims.ClaimSubject].ToString(); }
            set { Token.Claims[JsonWebTokenClaims.ClaimSubject] = value; }
        }

        public long AuthenticatedAt
        {
            // Falls back to the issued-at time when auth_time is absent, so a token with iat 1000
            // and no auth_time reports 1000.
            get { return Token.Claims.TryGetValue("auth_time", out var claim) ? Convert.ToInt64(claim) : IssuedAt; }
            set { Token.Claims["auth_time"] = value; }
        }

        public string Nonce
        {
            // The "as string" cast yields null for a claim stored with a non-string value, such as
            // a number, so the getter returns null instead of throwing. The name, email and locale
            // properties below follow the same pattern.
            get { return Token.Claims.TryGetValue("nonce", out var claim) ? (claim as string) : null; }
            // Assigning null stores a null value under the key rather than removing it, so later
            // reads still find the key and return null.
            set { Token.Claims["nonce"] = value; }
        }

        public string Name
        {
            get { return Token.Claims.TryGetValue("name", out var claim) ? (claim as string) : null; }
            set { Token.Claims["name"] = value; }
        }

        public string GivenName
        {
            get { return Token.Claims.TryGetValue("given_name", out var claim) ? (claim as string) : null; }
            set { Token.Claims["given_name"] = value; }
        }

        public string FamilyName
        {
            get { return Token.Claims.TryGetValue("family_name", out var claim) ? (claim as string) : null; }
            set { Token.Claims["family_name"] = value; }
        }

        public string MiddleName
        {
            get { return Token.Claims.TryGetValue("middle_name", out var claim) ? (claim as string) : null; }
            set { Token.Claims["middle_name"] = value; }
        }

        public string Nickname
        {
            get { return Token.Claims.TryGetValue("nickname", out var claim) ? (claim as string) : null; }
            set { Token.Claims["nickname"] = value; }
        }

        public string Email
        {
            get { return Token.Claims.TryGetValue("email", out var claim) ? (claim as string) : null; }
            set { Token.Claims["email"] = value; }
        }

        public string Locale
        {
            get { return Token.Claims.TryGetValue("locale", out var claim) ? (claim as string) : null; }
            set { Token.Claims["locale"] = value; }
        }

        /// <summary>
        /// Initiailizes a new ID token
        /// </summary>
        public IDToken() { }

        /// <summary>
        /// Constructs the OpenID connect token foundation for sharing personal 
        /// information with a third party.
        /// </summary>
        /// <param name="token">The OpenID token.</param>
        public IDToken(Jwt.JsonWebToken token)
        {
            Token = token;

            // Each check rejects both a missing key and a key that is present with a null value.
            // This lets the required-claim getters call ToString and Convert.ToInt64 without
            // further null checks.
            if (!Token.Claims.TryGetValue(JsonWebTokenClaims.ClaimAudience, out var claim) || claim is null)
                throw new InvalidDataException("The requried token audeience was invalid or missing.");

            if (!Token.Claims.TryGetValue(JsonWebTokenClaims.ClaimExpirationTime, out claim) || claim is null)
                throw new InvalidDataException("The requried token expiration which was invalid or missing.");

            if (!Token.Claims.TryGetValue(JsonWebTokenClaims.ClaimIssuedAt, out claim) || claim is null)
                throw new InvalidDataException("The requried token issue date which was invalid or missing.");

            if (!Token.Claims.TryGetValue(JsonWebTokenClaims.ClaimIssuer, out claim) || claim is null)
                throw new InvalidDataException("The requried token issuer was invalid or missing.");

            if (!Token.Claims.TryGetValue(JsonWebTokenClaims.ClaimSubject, out claim) || claim is null)
                throw new InvalidDataException("The requried token subject was invalid or missing.");
        }
    }
}
