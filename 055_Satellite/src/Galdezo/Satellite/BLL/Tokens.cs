/*
 * Issues and reads RS256-signed JSON Web Tokens using the RSA key holder passed in by
 * Database.Initialize. Zone and user tokens carry issue and expiry times, with a default lifetime
 * of 900 seconds. Parsing verifies the signature first and then picks an access-token class from
 * the type claim. A single AccessTokenSystem instance is shared by every Tokens object.
 */
using System;
using System.Security.Cryptography;
using Jwt = Galdezo.Jwt;
using SystemException = System.SystemException;

namespace Galdezo.Satellite.BLL {
  public class Tokens {
    #region SetGet

    private readonly RsaKeyHolder system;

    internal static AccessTokenSystem SystemAccessToken {
      get {
        return singleton;
      }
    }

    private static readonly AccessTokenSystem singleton = new AccessTokenSystem();

    #endregion
    #region Constructors

    internal Tokens(RsaKeyHolder system) {
      this.system = system;
    }

    #endregion
    #region Create
    // Internal create tokens here
    internal string CreateZoneToken(Zone zone, int expiresIn = 900) {
      // Issued-at and expiry come from separate UtcNow calls, so the gap between them can exceed
      // expiresIn by a tiny amount.
      Jwt.JwtClaimsSet claims = new Jwt.JwtClaimsSet {
        { ApiConstants.AccessTokenFieldIssuer, zone.Issuer },
        { ApiConstants.AccessTokenFieldSubject, zone.ZoneId },
        { ApiConstants.AccessTokenFieldType, 2 },
        { ApiConstants.AccessTokenFieldVersion, 9 },
        { ApiConstants.AccessTokenFieldIssuedAt, DateTime.UtcNow },
        { ApiConstants.AccessTokenFieldExpiresAt, DateTime.UtcNow.AddSeconds(expiresIn) }
      };
      Jwt.JsonWebSignature token = new Jwt.JsonWebSignature(new Jwt.JwsHeader(Jwt.JwsAlgorithm.RS256), claims);
      token.Sign(system.GetProvider());
      return token.ToString();
    }

    public string UserAccessToken(User user, int expiresIn = 900) {
      // The user's ID goes in the access-token claim; the type claim holds the enum value, not a
      // number.
      Jwt.JwtClaimsSet claims = new Jwt.JwtClaimsSet {
        { ApiConstants.AccessTokenFieldAccessToken, user.ID },
        { ApiConstants.AccessTokenFieldVersion, 2 },
        { ApiConstants.AccessTokenFieldType, AccessTokenType.User },
        { ApiConstants.AccessTokenFieldIssuedAt, DateTime.UtcNow },
        { ApiConstants.AccessTokenFieldExpiresAt, DateTime.UtcNow.AddSeconds(expiresIn) }
      };
      Jwt.JsonWebSignature token = new Jwt.JsonWebSignature(new Jwt.JwsHeader(Jwt.JwsAlgorithm.RS256), claims);
      token.Sign(system.GetProvider());
      return token.ToString();
    }

    #endregion
    #region Parse

    /// <summary>
    /// Any failure during signature verification becomes a SystemException with the message
    /// "Invalid.", so the original cause is not passed to the caller.
    /// </summary>
    internal AccessToken ParseAccessToken(Jwt.JsonWebSignature token) {
      try {
        token.VerifySignature(system.GetProvider());
      } catch {
        throw new SystemException("Invalid.");
      }

      bool ret = token.Claims.TryGetValue(ApiConstants.AccessTokenFieldType, out object val);
      // Enum.TryParse ignores case and also accepts numeric strings. The numeric type 2 written by
      // CreateZoneToken therefore parses as whichever enum member has that value.
      if (ret && Enum.TryParse(val == null ? null : val.ToString(), true, out AccessTokenType tp)) {
        switch (tp) {
          case AccessTokenType.User: return new AccessTokenUser(token.Claims);
          case AccessTokenType.Workspace: return new AccessTokenWorkspace(token.Claims);
          case AccessTokenType.Device: return new AccessTokenDevice(token.Claims);
          case AccessTokenType.Server: return new AccessTokenServer(token.Claims);
        }
        // The claim parsed, but into a type not handled above, so the result is null rather than
        // an exception.
        return null;
      }

      // Reached when the type claim is missing or its text is not a valid enum name or number.
      throw new ArgumentException("Unable to parse token; Expected claim " + ApiConstants.AccessTokenFieldType + " to be present.", "token");
    }

    #endregion
  }
}
