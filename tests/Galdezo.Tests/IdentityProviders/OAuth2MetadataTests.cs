using System.Collections.Generic;
using Galdezo.Json;
using Xunit;
using Configuration = Galdezo.Server.IdentityProvider.OAuth2.EndPoints.Configuration;

namespace Galdezo.Tests.Logins
{
    public class OAuth2MetadataTests
    {
        [Fact]
        public void MetadataNamesTheProviderEndpointsUnderItsBaseAddress()
        {
            string json = Configuration.GetMetadata(null, null, "https://zone.test/api/v1/oauth2/p");
            var metadata = JsonSerializer.FromString<Dictionary<string, object>>(json);

            Assert.Equal("https://zone.test/api/v1/oauth2/p", metadata["issuer"]);
            Assert.Equal("https://zone.test/api/v1/oauth2/p/login", metadata["authorization_endpoint"]);
            Assert.Equal("https://zone.test/api/v1/oauth2/p/token", metadata["token_endpoint"]);
            Assert.Equal("https://zone.test/api/v1/oauth2/p/userinfo", metadata["userinfo_endpoint"]);
            // Members left unset are not written.
            Assert.False(metadata.ContainsKey("jwks_uri"));
        }
    }
}
