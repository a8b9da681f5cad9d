using System;
using System.Reflection;
using System.Security.Cryptography;
using Galdezo.Jwt;
using Xunit;
using AccessToken = Galdezo.Server.BLL.AccessToken;
using Tokens = Galdezo.Server.BLL.Tokens;

namespace Galdezo.Tests.Server
{
    /// <summary>The server's business layer (058), on what it reads without a zone.</summary>
    public class ServerBllTests
    {
        /// <summary>A user token signed and read back, its expiry a standard NumericDate (seconds since 1970).</summary>
        private static AccessToken UserToken(DateTimeOffset expires)
        {
            var key = RandomNumberGenerator.GetBytes(32);
            var jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), new JwtClaimsSet
            {
                ["utp"] = "User", ["zid"] = Guid.NewGuid(), ["ses"] = Guid.NewGuid(), ["exp"] = expires.ToUnixTimeSeconds()
            });
            jws.Sign(key);
            var claims = JsonWebToken.Parse(key, jws.ToString()).Claims;
            return (AccessToken)typeof(Tokens).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { claims });
        }

        [Fact]
        public void NumericExpiryOfAnAccessTokenIsRead()
        {
            var expires = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
            Assert.Equal(expires.UtcDateTime, UserToken(expires).Expires);
            Assert.True(UserToken(DateTimeOffset.UtcNow.AddHours(-1)).Expired);
        }
    }
}
