using System;
using System.IO;
using System.Security.Cryptography;
using Galdezo.Jwt;
using Xunit;

namespace Galdezo.Tests.Jwt
{
    public class JsonWebTokenTests
    {
        private static JwtClaimsSet Claims() => new JwtClaimsSet { ["sub"] = "agent-7", ["type"] = 4, ["scope"] = new[] { "a", "b" } };

        private static string Tamper(string token)
        {
            var parts = token.Split('.');
            parts[1] = Base64Url.Encode("{\"sub\":\"admin\",\"type\":4}");
            return string.Join(".", parts);
        }

        [Fact]
        public void RS256SignedTokenVerifiesWithThePublicKeyAndKeepsItsClaims()
        {
            using var signer = new RSACryptoServiceProvider(2048);
            var jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.RS256) { KeyId = "k1" }, Claims());
            jws.Sign(signer);

            using var verifier = new RSACryptoServiceProvider();
            verifier.ImportParameters(signer.ExportParameters(false));
            var parsed = (JsonWebSignature)JsonWebToken.Parse(verifier, jws.ToString());

            Assert.Equal(JwsState.Verified, parsed.State);
            Assert.Equal("k1", parsed.Header.KeyId);
            Assert.Equal("agent-7", parsed.Claims["sub"]);
            Assert.Equal(4, Convert.ToInt32(parsed.Claims["type"]));
        }

        [Fact]
        public void HS256SignedTokenVerifiesWithTheSharedKeyOnly()
        {
            var key = RandomNumberGenerator.GetBytes(32);
            var jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), Claims());
            jws.Sign(key);

            var parsed = JsonWebToken.Parse(key, jws.ToString());
            Assert.Equal("agent-7", parsed.Claims["sub"]);
            Assert.Throws<InvalidDataException>(() => JsonWebToken.Parse(RandomNumberGenerator.GetBytes(32), jws.ToString()));
        }

        [Fact]
        public void TamperedTokensAreRefused()
        {
            var key = RandomNumberGenerator.GetBytes(32);
            var hs = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), Claims());
            hs.Sign(key);
            Assert.Throws<InvalidDataException>(() => JsonWebToken.Parse(key, Tamper(hs.ToString())));

            using var rsa = new RSACryptoServiceProvider(2048);
            var rs = new JsonWebSignature(new JwsHeader(JwsAlgorithm.RS256), Claims());
            rs.Sign(rsa);
            Assert.Throws<InvalidDataException>(() => JsonWebToken.Parse(rsa, Tamper(rs.ToString())));

            var unsigned = JsonWebSignature.Parse(hs.ToString().Substring(0, hs.ToString().LastIndexOf('.') + 1));
            Assert.Throws<InvalidOperationException>(() => unsigned.VerifySignature(key));
        }

        [Fact]
        public void RsaOaepEncryptedTokenRoundTripsCompressed()
        {
            using var rsa = new RSACryptoServiceProvider(2048);
            var jwe = new JsonWebEncryption(new JweHeader(JweAlgorithm.RSA_OAEP) { Compression = JweCompression.Deflate, KeyId = "k2" }, Claims());
            jwe.Encrypt(rsa);
            var token = jwe.ToString();
            Assert.DoesNotContain("agent-7", token);

            var parsed = (JsonWebEncryption)JsonWebToken.Parse(rsa, token);
            Assert.Equal(JweState.Decrypted, parsed.State);
            Assert.Equal(JweCompression.Deflate, parsed.Header.Compression);
            Assert.Equal("k2", parsed.Header.KeyId);
            Assert.Equal("agent-7", parsed.Claims["sub"]);
        }

        [Fact]
        public void KeyWrappedTokenRoundTripsAndRefusesAChangedCipherText()
        {
            var key = RandomNumberGenerator.GetBytes(16);
            var jwe = new JsonWebEncryption(new JweHeader(JweAlgorithm.A128KW, JweEncryption.A128CBC_HS256), Claims());
            jwe.Encrypt(key);
            var token = jwe.ToString();

            Assert.Equal("agent-7", JsonWebToken.Parse(key, token).Claims["sub"]);

            var parts = token.Split('.');
            var cipher = Base64Url.Decode(parts[3]);
            cipher[0] ^= 1;
            parts[3] = Base64Url.Encode(cipher);
            Assert.Throws<InvalidDataException>(() => JsonWebToken.Parse(key, string.Join(".", parts)));
            Assert.Throws<InvalidDataException>(() => JsonWebToken.Parse(RandomNumberGenerator.GetBytes(16), token));
        }
    }
}
