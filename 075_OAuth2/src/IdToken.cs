/*
 * Builds a signed ID token for a session and client. Claims for issuer, subject, session, lifetime
 * and user names are set, the optional nonce and code hash are added, and the zone signs the
 * result with HS256.
 */
using System;
using System.Text;

using System.Security.Cryptography;

using Galdezo.Jwt;
using Galdezo.Server.BLL;
using Galdezo.Server.IdentityProvider.OAuth2;

internal class IdToken
{
    internal Session Session { get; private set; }
    internal string ClientId { get; private set; }
    internal string Nonce { get; private set; }

    private IdToken() { }
    internal IdToken(Session session,Client client,AuthorizeRequest request)
    {
        Session = session;
        ClientId = client.ClientId;
        Nonce = request.Nonce;
    }
    internal IdToken(Session session, Client client, OAuth2Request request)
    {
        Session = session;
        ClientId = client.ClientId;
        // This overload takes its nonce from the request's State value.
        Nonce = request.State;
    }

    internal string ToSignedString(EnvironmentContext context, string codeChallenge=null, int timeout=36000)
    {
        Zone zone = context.Zone;

        // The sub claim falls back to a new random GUID when there is no user, and iat is the
        // session's creation time rather than the signing time.
        JwtClaimsSet claimsSet = new JwtClaimsSet() {
            { "iss",$"{context.Request.Url.Scheme}://{(Session.Parent as Zone).VirtualHost}/" },
            { "client_id", ClientId },
            { "sub", context.User?.ID ?? Guid.NewGuid().ToString() },
            { "msg", "id_token" },
            { "sid", Session.ID },

            { "nbf",DateTimeOffset.UtcNow.AddSeconds(-5).ToUnixTimeSeconds()},
            { "exp",DateTimeOffset.UtcNow.AddSeconds(timeout).AddSeconds(5).ToUnixTimeSeconds()},
            { "iat",(new DateTimeOffset(Session.CreatedAt)).ToUnixTimeSeconds()},
        };


        if (context.User != null)
        {
            claimsSet["name"] = string.IsNullOrEmpty(context.User.DisplayName) ? context.User.Name : context.User.DisplayName;
            claimsSet["preferred_username"] = context.User.Name;
        }

        if (Nonce!=null)
            claimsSet["nonce"] = Nonce;

        // c_hash is the left half of the SHA-256 hash of the given string's UTF-8 bytes, base64url
        // encoded. The 32 hash bytes are cut to 16 before encoding.
        if (codeChallenge != null)
        {
            byte[] hash;
            using (SHA256 sha256 = SHA256.Create())
                hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeChallenge));

            Array.Resize(ref hash, hash.Length / 2);

            claimsSet["c_hash"] = Base64Url.Encode(hash);
        }

        JsonWebSignature jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), claimsSet);
        zone.SignJws(jws);

        return jws.ToString();
    }
}
