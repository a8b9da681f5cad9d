/*
 * Packs an authorization code's session, client, scopes, nonce and PKCE challenge into a
 * compressed, encrypted JWT string, and unpacks it again, so the code carries its own state. The
 * constructor takes these values from an authorize request. ToEncryptedString turns them into
 * claims that the zone encrypts. FromEncryptedString has the zone decrypt a code, checks its type
 * and time window, and rebuilds an instance from the claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.Server.BLL;
using Galdezo.Jwt;
using Galdezo.Server.IdentityProvider.OAuth2;

internal class EncryptedAuthCode
{
    internal Session Session { get; private set; }
    internal string ClientId { get; private set; }
    internal string[] Scopes { get; private set; }
    internal CodeChallengeMethod CodeChallengeMethod { get; private set; }
    internal string CodeChallenge { get; private set; }
    internal string Nonce { get; private set; }


    private EncryptedAuthCode() { }

    internal EncryptedAuthCode(Session session,Client client, AuthorizeRequest request)
    {
        ClientId = client.ClientId;
        CodeChallenge = request.CodeChallenge;
        CodeChallengeMethod = request.CodeChallengeMethod;
        Nonce = request.Nonce;
        Scopes = request.Scope;
        Session = session;
    }

    /// <summary>
    /// The validity window is padded by five seconds on each side. With the default timeout of 60,
    /// nbf is now minus 5 and exp is now plus 65, so the code is accepted for about 70 seconds.
    /// </summary>
    internal string ToEncryptedString(EnvironmentContext context,int timeout=60)
    {
        Zone zone=context.Zone;

        JwtClaimsSet claimsSet = new JwtClaimsSet()
        {
            { "msg","authorization_code" },
            { "sid",Session.ID},
            { "cid",ClientId },
            { "scope",Scopes},

            { "nbf",DateTimeOffset.UtcNow.AddSeconds(-5).ToUnixTimeSeconds()},
            { "exp",DateTimeOffset.UtcNow.AddSeconds(timeout).AddSeconds(5).ToUnixTimeSeconds()},
        };

        if (!string.IsNullOrEmpty(Nonce))
            claimsSet["nonce"] = Nonce;

        // The challenge method is written only together with a non-empty challenge, and
        // FromEncryptedString reads the method only when a challenge is present.
        if (!string.IsNullOrEmpty(CodeChallenge))
        {
            claimsSet["code_challenge_method"] = CodeChallengeMethod;
            claimsSet["code_challenge"] = CodeChallenge;
        }

        // The header asks for direct key use with AES-128-CBC plus HMAC-SHA256 content encryption
        // and deflate compression; the zone's EncryptJwe performs the encryption itself.
        JsonWebEncryption jwe = new JsonWebEncryption(new JweHeader(JweAlgorithm.Direct, JweEncryption.A128CBC_HS256) { Compression = JweCompression.Deflate }, claimsSet);
        zone.EncryptJwe(jwe);

        return jwe.ToString();
    }

    internal static EncryptedAuthCode FromEncryptedString(Zone zone,string code)
    {
        JsonWebEncryption jwe = JsonWebEncryption.Parse(code);
                    
        // A string that does not parse to the encrypted state is refused before any decryption is
        // attempted.
        if (jwe.State != JweState.Encrypted)
            throw new Galdezo.OAuth2.OAuth2InvalidRequestException("Invalid authorization code, could not decrypt token");

        zone.DecryptJwe(jwe);

        // The msg claim stops other tokens encrypted by the same zone, such as different message
        // types, from being accepted as authorization codes.
        if (!jwe.Claims["msg"].ToString().Equals("authorization_code"))
            throw new Galdezo.OAuth2.OAuth2InvalidRequestException("Invalid authorization code, wrong authorization code identifier");

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (now < Convert.ToInt64(jwe.Claims["nbf"].ToString()))
            throw new Galdezo.OAuth2.OAuth2InvalidRequestException("Invalid authorization code, authorization code is not yet valid");

        if (now > Convert.ToInt64(jwe.Claims["exp"].ToString()))
            throw new Galdezo.OAuth2.OAuth2InvalidRequestException("Invalid authorization code, authorization code expired");
        
        // The session is looked up by the sid claim, and if that lookup returns null it is looked
        // up again with the Valid cache behavior.
        EncryptedAuthCode parameters = new EncryptedAuthCode() { ClientId = jwe.Claims["cid"].ToString(), Session = zone.Sessions.Get(Guid.Parse( jwe.Claims["sid"].ToString()))??zone.Sessions.Get(Guid.Parse(jwe.Claims["sid"].ToString()), Galdezo.Cache.CacheBehavior.Valid) };

        if (jwe.Claims.TryGetValue("nonce", out object value) && value is string)
            parameters.Nonce = value.ToString();

        if (jwe.Claims.TryGetValue("code_challenge", out value) && value is string)
        {
            parameters.CodeChallenge = value.ToString();

            // A missing or unrecognised challenge method falls back to Plain.
            if (jwe.Claims.TryGetValue("code_challenge_method", out value) && Enum.TryParse(value.ToString(),out CodeChallengeMethod challengeMethod))
                parameters.CodeChallengeMethod = challengeMethod;
            else
                parameters.CodeChallengeMethod = CodeChallengeMethod.Plain;                
        }

        // The scope claim is read back as a list of objects and each entry is cast to string;
        // without the claim, Scopes becomes an empty array.
        List<string> scope = new List<string>();
        if (jwe.Claims.ContainsKey("scope"))
        {
            foreach (object sc in (jwe.Claims["scope"] as List<object>))
                scope.Add(sc as string);
        }
        parameters.Scopes = scope.ToArray();
        
        return parameters;
    }
}
