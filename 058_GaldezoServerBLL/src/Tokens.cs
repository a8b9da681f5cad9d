/*
 * Builds, signs and parses the JWT/JWS/JWE tokens used for one owning entity (the system or a
 * zone), identified by Type and ID and keyed by the server's TokenKeys. Each token kind
 * (reporting, server, workspace, user, device, ID, refresh, authentication, code, federated state)
 * is a claims set stamped with a USER_TYPE claim and signed or encrypted with the same key. Parse
 * caches access tokens by their raw string. It maps the claims to an AccessToken subclass, then
 * checks the signature with a key chosen by token kind: a satellite server's cluster key, the
 * system-wide key, or this instance's own key.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Jwt;
using Galdezo.Rest;
using Galdezo.Server.Connector;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Galdezo.Server.BLL
{
    public class Tokens
    {
        /// <summary>
        /// Parsed access tokens keyed by the exact token string, so repeated requests with one
        /// token skip parsing and signature checks.
        /// </summary>
        private readonly CacheDictionary<string, AccessToken> cache = new CacheDictionary<string, AccessToken>(900, true);
        /// <summary>
        /// One shared system access token, created once for the whole process and returned by
        /// System.
        /// </summary>
        private static readonly AccessToken system = new AccessTokenSystem();
        private readonly Guid ID;
        private readonly EntityType Type;
        private readonly TokenKeys server;

        public static AccessToken System => system;
        /// <summary>
        /// Resolves the owning entity on every access from valid cached entries; Parse casts it to
        /// Zone when Type is Zone.
        /// </summary>
        internal IEntity Context => Entities.Get(Type, ID, CacheBehavior.Valid, CacheAccess.Read);

        internal Tokens(EntityType type, Guid id, TokenKeys server)
        {
            this.Type = type;
            this.ID = id;
            this.server = server;
        }

        internal string Reporting(int expiresIn = -1)
        {
            // An expiresIn of -1 (the default) leaves EXPIRES_AT null, so the token has no expiry;
            // any other value counts seconds from now.
            JwtClaimsSet claims = new JwtClaimsSet
            {
                [ClaimTypes.SYSTEM] = Database.System.ID,
                [ClaimTypes.USER_TYPE] = TokenType.Reporting,
                [ClaimTypes.ISSUED_AT] = DateTime.UtcNow,
                [ClaimTypes.EXPIRES_AT] = expiresIn != -1 ? (DateTime?)DateTime.UtcNow.AddSeconds(expiresIn) : null
            };
            // The ZONE claim is added only for zone-owned instances, and Parse later uses it to
            // check that a reporting token belongs to that zone.
            if (Type == EntityType.Zone)
            {
                claims[ClaimTypes.ZONE] = ID;
            }
            JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claims);
            jws.Sign(server.PublicKeySigning());
            return jws.ToString();
        }

        internal string Server(Server server, int expiresIn = 900)
        {
            JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), ServerClaims(server, expiresIn));
            jws.Sign(this.server.PublicKeySigning());
            return jws.ToString();
        }

        internal JwtClaimsSet ServerClaims(Server server, int expiresIn = 900)
        {
            Guid s = Database.System.ID;
            JwtClaimsSet claims = new JwtClaimsSet
            {
                [ClaimTypes.ID] = server.ID,
                [ClaimTypes.SYSTEM] = s,
                [ClaimTypes.ENVIRONMENT_TYPE] = EnvironmentType.API,
                [ClaimTypes.USER_TYPE] = server is ServerSatellite ? TokenType.Satellite : TokenType.Server,
                [ClaimTypes.ISSUED_AT] = DateTime.UtcNow
            };
            // A zero or negative expiresIn omits the expiry claim; the default 900 gives a token
            // valid for 900 seconds.
            if (expiresIn > 0)
            {
                claims[ClaimTypes.EXPIRES_AT] = DateTime.UtcNow.AddSeconds(expiresIn);
            }
            // The system-level instance has ID equal to the system ID and emits no ZONE claim,
            // while zone instances scope the token to their zone.
            if (!ID.Equals(s))
            {
                claims[ClaimTypes.ZONE] = ID;
            }
            return claims;
        }

        /// <summary>
        /// Creates an access token with a workspace-self identity.
        /// </summary>
        public string AccessTokenWorkspace(Session session, int expiresIn = 900, AccessTokenPermission[] permissions = null)
        {
            JwtClaimsSet claims;
            // Only workspace sessions get this token; for any other session type the method
            // returns null before any claims are built.
            if (session.Type == EntityType.Workspace)
            {
                claims = new JwtClaimsSet
                {
                    { ClaimTypes.ZONE, session.ParentID },
                    { ClaimTypes.WS, session.EntityID },
                    { ClaimTypes.ID, session.ID },
                    { ClaimTypes.ENVIRONMENT_TYPE, session.Environment },
                    { ClaimTypes.USER_TYPE, TokenType.Workspace },
                    { ClaimTypes.ISSUED_AT, DateTime.UtcNow },
                    { ClaimTypes.EXPIRES_AT, DateTime.UtcNow.AddSeconds(expiresIn) }
                };
            }
            else
            {
                return null;
            }
            // SCOPE is written only for a non-empty permission list, so null and an empty array
            // both produce a token with no scope restriction.
            if (permissions != null && permissions.Length != 0)
            {
                claims[ClaimTypes.SCOPE] = permissions;
            }
            JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claims);
            jws.Sign(server.PublicKeySigning());
            return jws.ToString();
        }

        /// <summary>
        /// Creates an access token with a user identity.
        /// </summary>
        public string AccessTokenUser(Session session, int expiresIn = 900)
        {
            JwtClaimsSet claims;
            // Same claims as the workspace token, but USER_TYPE is User, so Parse builds an
            // AccessTokenUser; it also requires a workspace session.
            if (session.Type == EntityType.Workspace)
            {
                claims = new JwtClaimsSet
                {
                    [ClaimTypes.ZONE] = session.ParentID,
                    [ClaimTypes.WS] = session.EntityID,
                    [ClaimTypes.ID] = session.ID,
                    [ClaimTypes.ENVIRONMENT_TYPE] = session.Environment,
                    [ClaimTypes.USER_TYPE] = TokenType.User,
                    [ClaimTypes.ISSUED_AT] = DateTime.UtcNow,
                    [ClaimTypes.EXPIRES_AT] = DateTime.UtcNow.AddSeconds(expiresIn)
                };
            }
            else
            {
                return null;
            }
            JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claims);
            jws.Sign(server.PublicKeySigning());
            return jws.ToString();
        }

        /// <summary>
        /// Creates an access token with a device identity.
        /// </summary>
        public string AccessTokenDevice(Session session, int expiresIn = 900)
        {
            JwtClaimsSet claims;
            // Only device sessions qualify; the device's entity ID still goes into the WS claim.
            if (session.Type == EntityType.Device)
            {
                claims = new JwtClaimsSet
                {
                    [ClaimTypes.ZONE] = session.ParentID,
                    [ClaimTypes.WS] = session.EntityID,
                    [ClaimTypes.ID] = session.ID,
                    [ClaimTypes.ENVIRONMENT_TYPE] = session.Environment,
                    [ClaimTypes.USER_TYPE] = TokenType.Device,
                    [ClaimTypes.ISSUED_AT] = DateTime.UtcNow,
                    [ClaimTypes.EXPIRES_AT] = DateTime.UtcNow.AddSeconds(expiresIn)
                };
            }
            else
            {
                return null;
            }
            JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claims);
            jws.Sign(server.PublicKeySigning());
            return jws.ToString();
        }
        
        /// <summary>
        /// Creates an ID token.
        /// </summary>
        public string IDToken(Session session, User user, string clientId, string nonce = null, int expiresIn = 36000, string accessToken = null)
        {
            // Only workspace sessions produce an ID token; every other session type falls through
            // to return null.
            switch (session.Type)
            {
                case EntityType.Workspace:
                    // A null user falls back to the workspace's own user.
                    user = user ?? (session.Entity as Workspace).User;
                    // Times are whole seconds since the Unix epoch. Expiry counts from the
                    // session's last refresh, not from now: with RefreshedAt 1,000 seconds past
                    // the epoch and the default 36000, the expiry claim is 37,000. The auth-time
                    // claim is taken from the session's creation time.
                    JwtClaimsSet claims = new JwtClaimsSet
                    {
                        [ClaimTypes.JWT_ISSUER] = $"https://{(session.Parent as Zone).VirtualHost}",
                        [ClaimTypes.ID] = user.ID,
                        [ClaimTypes.AUDIENCE] = clientId,
                        [ClaimTypes.TIME_EXPIRATION] = (long)session.RefreshedAt.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + expiresIn,
                        [ClaimTypes.TIME_ISSUED] = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
                        [ClaimTypes.TIME_AUTH] = (long)session.CreatedAt.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
                        [ClaimTypes.NAME] = user.DisplayName,
                        [ClaimTypes.USERNAME] = user.Name
                    };
                    if (nonce != null)
                    {
                        claims[ClaimTypes.NONCE] = nonce;
                    }
                    if (accessToken != null)
                    {
                        byte[] hash;
                        using (SHA256 sha256Hash = SHA256.Create())
                        {
                            hash = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(accessToken));
                        }
                        // Keeps the first 16 of the 32 SHA-256 bytes, and Base64Url encoding of
                        // those 16 bytes gives a 22-character AT_HASH value that binds this ID
                        // token to the given access token.
                        Array.Resize(ref hash, hash.Length / 2);
                        claims[ClaimTypes.AT_HASH] = Base64Url.Encode(hash);
                    }
                    JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claims);
                    jws.Sign(server.PublicKeySigning());
                    return jws.ToString();
            }
            return null;
        }

        /// <summary>
        /// Creates a refresh token.
        /// </summary>
        public string Refresh(Session session, string nonce = null)
        {
            // Carries no expiry claim, so the token's lifetime is not limited by its own claims.
            JwtClaimsSet claims = new JwtClaimsSet
            {
                [ClaimTypes.ID] = session.ID,
                [ClaimTypes.USER_TYPE] = TokenType.Refresh,
                [ClaimTypes.ENVIRONMENT_TYPE] = session.Environment,
                [ClaimTypes.ISSUED_AT] = DateTime.UtcNow
            };
            if (nonce != null)
            {
                claims[ClaimTypes.NONCE] = nonce;
            }
            JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claims);
            jws.Sign(server.PublicKeySigning());
            return jws.ToString();
        }

        /// <summary>
        /// Creates an authentication token.
        /// </summary>
        public string Authentication(Authenticator authenticator, string request, string state, User user, string nonce = null, int expiresIn = 60)
        {
            // The authenticator ID goes in ACTION and the caller's state in SESSION; the default
            // lifetime is 60 seconds.
            JwtClaimsSet claims = new JwtClaimsSet
            {
                [ClaimTypes.USER_TYPE] = TokenType.Authentication,
                [ClaimTypes.TARGET] = request,
                [ClaimTypes.SESSION] = state,
                [ClaimTypes.ID] = user.ID,
                [ClaimTypes.ACTION] = authenticator.ID,
                [ClaimTypes.ISSUED_AT] = DateTime.UtcNow,
                [ClaimTypes.EXPIRES_AT] = DateTime.UtcNow.AddSeconds(expiresIn)
            };
            if (nonce != null)
            {
                claims[ClaimTypes.NONCE] = nonce;
            }
            JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claims);
            jws.Sign(server.PublicKeySigning());
            return jws.ToString();
        }

        /// <summary>
        /// Creates a code token.
        /// </summary>
        public string Code(Session session, string nonce = null, string codeChallenge = null, string codeChallengeMethod = null, int expiresIn = 60)
        {
            JwtClaimsSet claims = new JwtClaimsSet
            {
                [ClaimTypes.SESSION] = session.ID,
                [ClaimTypes.USER_TYPE] = TokenType.Code,
                [ClaimTypes.ENVIRONMENT_TYPE] = session.Environment,
                [ClaimTypes.ISSUED_AT] = DateTime.UtcNow,
                [ClaimTypes.EXPIRES_AT] = DateTime.UtcNow.AddSeconds(expiresIn)
            };
            if (nonce != null)
            {
                claims[ClaimTypes.NONCE] = nonce;
            }
            if (!string.IsNullOrEmpty(codeChallenge))
            {
                claims[ClaimTypes.CODE_CHALLENGE] = codeChallenge;
                claims[ClaimTypes.CODE_CHALLENGE_METHOD] = codeChallengeMethod;
            }
            // A fresh GUID is written both into the REFRESH claim and, as a flag under
            // NONCE_PREFIX plus that GUID, into the session data, so each code has a matching
            // per-session marker.
            string id = Guid.NewGuid().ToString();
            claims[ClaimTypes.REFRESH] = id;
            session.Data[Database.Constants.NONCE_PREFIX + id] = true;
            // The code is encrypted rather than only signed, so the challenge, nonce and session
            // claims cannot be read by whoever holds it.
            JsonWebEncryption jwe = new JsonWebEncryption(new JweHeader(JweAlgorithm.A128KW, JweEncryption.A128CBC_HS256), claims);
            jwe.Encrypt(server.PublicKeySigning());
            return jwe.ToString();
        }

        /// <summary>
        /// Creates a state token.
        /// </summary>
        public string FederatedState(Dictionary<string, object> state)
        {
            // Starts from the caller's dictionary and then sets USER_TYPE, so a USER_TYPE entry in
            // the state is overwritten. No expiry or issue time is added.
            JwtClaimsSet claims = new JwtClaimsSet(state)
            {
                [ClaimTypes.USER_TYPE] = TokenType.FederatedState
            };
            JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claims);
            jws.Sign(server.PublicKeySigning());
            return jws.ToString();
        }

        /// <summary>
        /// Parses a JWS token.
        /// </summary>
        public JsonWebToken ParseJws(string token)
        {
            return JsonWebToken.Parse(server.PublicKeySigning(), token);
        }

        /// <summary>
        /// Parses a JWE token.
        /// </summary>
        public JsonWebToken ParseJwe(string token)
        {
            return JsonWebToken.Parse(server.PublicKeySigning(), token);
        }

        /// <summary>
        /// Parses an access token.
        /// </summary>
        public AccessToken Parse(string token)
        {
            // Anything that fails a check below produces null instead of an exception, except
            // claims whose USER_TYPE is not a TokenType name, which make the static Parse throw.
            return cache.GetOrAdd(token, () =>
            {
                // Decodes without a key first, because the verifying key depends on the token kind
                // read from the claims.
                var tk = JsonWebToken.Parse(token);
                if (tk is JsonWebSignature jws)
                {
                    AccessToken at = Parse(tk.Claims);
                    // Satellite tokens are accepted only by zone instances and are verified with
                    // the cluster signing key of the satellite server they name.
                    if (at is AccessTokenSatellite ats)
                    {
                        if (Type == EntityType.Zone)
                        {
                            Zone z = Context as Zone;
                            // Tries a valid cached server first and then bypasses the cache, so a
                            // satellite added after the cache was filled is still found.
                            ServerSatellite s = z.Servers.Get(ats.ServerID, CacheBehavior.Valid, CacheAccess.Read) as ServerSatellite ?? z.Servers.Get(ats.ServerID, CacheBehavior.Bypass, CacheAccess.Read) as ServerSatellite;
                            if (s == null)
                            {
                                return null;
                            }
                            try
                            {
                                // A signature that fails to verify throws, and any exception here
                                // turns into null.
                                jws.VerifySignature(s.ClusterOptions.PublicKeySigning());
                            }
                            catch
                            {
                                return null;
                            }
                            return at;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else if (at is AccessTokenServer)
                    {
                        try
                        {
                            // Server tokens are always checked against the system-level instance's
                            // key, whichever zone instance parses them.
                            jws.VerifySignature(Database.System.Tokens.server.PublicKeySigning());
                        }
                        catch
                        {
                            return null;
                        }
                        return at;
                    }
                    else
                    {
                        try
                        {
                            // Every other kind (workspace, user, device, authentication,
                            // reporting) must be signed with this instance's own key.
                            jws.VerifySignature(server.PublicKeySigning());
                        }
                        catch
                        {
                            return null;
                        }
                        // A reporting token also needs a matching system ID and a zone owner. Its
                        // ZONE claim, when present, must equal this zone. Reporting must be
                        // enabled in the zone settings, and the token must exactly equal the
                        // stored reporting token, so replacing that setting disables older tokens.
                        if (at is AccessTokenReporting atr)
                        {
                            if (!atr.SystemID.Equals(Database.System.ID))
                            {
                                return null;
                            }
                            if (Type != EntityType.Zone)
                            {
                                return null;
                            }
                            if (atr.ZoneID != null && !atr.ZoneID.Value.Equals(ID))
                            {
                                return null;
                            }
                            Zone z = Context as Zone;
                            if (!z.Settings.GetValue<bool>(EnvironmentContext.System, Database.Constants.REPORTING_ENABLED, CacheBehavior.Valid))
                            {
                                return null;
                            }
                            if (!z.Settings.GetValue<string>(EnvironmentContext.System, Database.Constants.REPORTING_TOKEN, CacheBehavior.Valid).Equals(token))
                            {
                                return null;
                            }
                        }
                        return at;
                    }
                }
                // Tokens that are not JWS, for example encrypted ones, are not treated as access
                // tokens.
                return null;
            });
        }

        internal static AccessToken Parse(JwtClaimsSet claims)
        {
            // A missing or null USER_TYPE claim yields null.
            bool hasValue = claims.TryGetValue(ClaimTypes.USER_TYPE, out var type);
            if (!hasValue || type == null)
            {
                return null;
            }
            // Matching is case-insensitive, so "workspace" and "Workspace" both map to the same
            // value. A name that is not in TokenType makes Enum.Parse throw.
            TokenType accessTokenType = (TokenType)Enum.Parse(typeof(TokenType), type.ToString(), true);
            switch (accessTokenType)
            {
                case TokenType.Workspace:
                    return new AccessTokenWorkspace(claims);
                case TokenType.Device:
                    return new AccessTokenDevice(claims);
                case TokenType.Server:
                    return new AccessTokenServer(claims);
                case TokenType.Authentication:
                    return new AccessTokenAuthentication(claims);
                case TokenType.Reporting:
                    return new AccessTokenReporting(claims);
                case TokenType.Satellite:
                    return new AccessTokenSatellite(claims);
                case TokenType.User:
                    return new AccessTokenUser(claims);
            }
            return null;
        }
    }
}
