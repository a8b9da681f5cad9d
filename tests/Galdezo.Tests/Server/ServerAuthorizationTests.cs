using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Galdezo.Server.BLL;
using Xunit;

namespace Galdezo.Tests.Server
{
    /// <summary>
    /// The server BLL's logins and downloads, on the entities themselves: REST requests through the running server
    /// answer 500 before any handler (hidden header names) and no zone loads, so no policy can be reached.
    /// </summary>
    public sealed class ServerAuthorizationTests
    {
        [Fact]
        public void AuthenticatorWithoutItsPluginRefusesTheLogin()
        {
            // An authenticator whose stored type has no plugin is created as the base class.
            string state = null;
            Assert.NotEqual(AuthenticatorResult.Accepted, new Authenticator().Authenticate("admin", "wrong", ref state));
        }

        [Theory]
        [InlineData("CN=host.example.com", "host-example-com.cer")]
        [InlineData("CN=a/b", "unknown.cer")]
        public void CertificateExportNamesTheFileAfterASafeSubject(string subject, string filename)
        {
            using var key = RSA.Create(2048);
            using var x509 = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(System.DateTimeOffset.UtcNow.AddDays(-1), System.DateTimeOffset.UtcNow.AddDays(1));
            var certificate = new Certificate { RawData = x509.Export(X509ContentType.Cert) };

            Assert.Equal(filename, certificate.Export(Certificate.ExportFormat.der).FileName);
        }
    }
}
