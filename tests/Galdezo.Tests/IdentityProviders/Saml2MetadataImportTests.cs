using System.Net;
using Galdezo.Rest;
using Galdezo.Server.IdentityProvider.Saml2;
using Xunit;

namespace Galdezo.Tests.Logins
{
    public class Saml2MetadataImportTests
    {
        private const string SpMetadata =
            "<md:EntityDescriptor xmlns:md=\"urn:oasis:names:tc:SAML:2.0:metadata\" entityID=\"https://sp.test/saml\">" +
            "<md:SPSSODescriptor protocolSupportEnumeration=\"urn:oasis:names:tc:SAML:2.0:protocol\">" +
            "<md:AssertionConsumerService index=\"1\" isDefault=\"true\" Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST\" Location=\"https://sp.test/acs\"/>" +
            "</md:SPSSODescriptor></md:EntityDescriptor>";

        // Importing metadata that matches needs the zone of the current request (its certificate store), which
        // only the running server has: this tests the refusals that come before it.
        [Fact]
        public void ImportRefusesMetadataOfAnotherEntityOrWithoutServiceProvider()
        {
            var other = new ServiceProvider { EntityId = "https://other.test" };
            var mismatch = Assert.Throws<RestException>(() => new Provider().InternalUpdateServiceProviderFromXml(other, SpMetadata));
            Assert.Equal(HttpStatusCode.BadRequest, mismatch.StatusCode);
            Assert.Equal("00010102", mismatch.Code);

            string idpOnly = "<md:EntityDescriptor xmlns:md=\"urn:oasis:names:tc:SAML:2.0:metadata\" entityID=\"https://idp.test\"/>";
            var none = Assert.Throws<RestException>(() => new Provider().InternalUpdateServiceProviderFromXml(new ServiceProvider(), idpOnly));
            Assert.Equal("00010011", none.Code);
        }
    }
}
