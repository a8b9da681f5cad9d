using System;
using System.Security.Cryptography;
using Galdezo.Jwt;
using Galdezo.Licensing;
using Xunit;

namespace Galdezo.Tests.Licensing
{
    public class AccessTokenTests
    {
        [Fact]
        public void ATokenNotSignedByTheLicenceServerIsRefused()
        {
            using var rsa = new RSACryptoServiceProvider(2048);
            var jws = new JsonWebSignature(new JwsHeader(JwsAlgorithm.RS256), new JwtClaimsSet
            {
                ["jwt_access_token_version"] = 0,
                ["jwt_access_token_id"] = Guid.NewGuid().ToString(),
                ["jwt_access_token_product_id"] = Guid.NewGuid().ToString(),
                ["jwt_access_token_license_type"] = "Perpetual",
                ["jwt_token_issued_at"] = DateTime.UtcNow.ToString("o"),
                ["jwt_token_expires"] = DateTime.UtcNow.AddYears(10).ToString("o")
            });
            jws.Sign(rsa);

            Assert.Throws<LicenseException>(() => AccessToken.Parse(jws.ToString()));
            Assert.Throws<LicenseException>(() => AccessToken.Parse("not.a.token"));
        }
    }
}
