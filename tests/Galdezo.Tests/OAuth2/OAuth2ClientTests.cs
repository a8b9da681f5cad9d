using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.OAuth2;
using Xunit;

namespace Galdezo.Tests.OAuth2
{
    public class OAuth2ClientTests
    {
        private sealed class TokenEndpoint : HttpMessageHandler
        {
            internal string Form;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Form = await request.Content.ReadAsStringAsync(cancellationToken);
                var ok = Form.Contains("password=secret");
                return new HttpResponseMessage(ok ? HttpStatusCode.OK : HttpStatusCode.BadRequest)
                {
                    Content = new StringContent(ok
                        ? "{\"access_token\":\"at-1\",\"refresh_token\":\"rt-1\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"DownloadToken\":\"dl-1\"}"
                        : "{\"error\":\"invalid_grant\",\"error_description\":\"Invalid Username/Password\"}", Encoding.UTF8, "application/json")
                };
            }
        }

        [Fact]
        public void PasswordGrantReadsTheTokenAndTurnsAnErrorResponseIntoOAuth2Exception()
        {
            var endpoint = new TokenEndpoint();
            var client = new OAuth2Client("GaldezoAPI", new Uri("http://127.0.0.1/auth/token"), new HttpClient(endpoint));

            var token = client.GetToken("admin", "secret");
            Assert.Contains("grant_type=password", endpoint.Form);
            Assert.Equal("at-1", token.AccessToken);
            Assert.Equal("rt-1", token.RefreshToken);
            Assert.Equal("dl-1", token.Parameters["DownloadToken"]);
            Assert.InRange((token.Expires - DateTime.UtcNow).TotalSeconds, 3500, 3600);

            var error = Assert.Throws<OAuth2Exception>(() => client.GetToken("admin", "wrong"));
            Assert.Equal(OAuth2Exception.ERR_INVALID_GRANT, error.Code);
            Assert.Equal("Invalid Username/Password", error.Description);
            Assert.Equal("invalid_grant", new OAuth2Error(error).error);
        }
    }
}
