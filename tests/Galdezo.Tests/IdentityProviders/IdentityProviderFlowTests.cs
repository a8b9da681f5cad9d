using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Threading.Tasks;
using Galdezo.OAuth2;
using Galdezo.Server.IdentityProvider.OAuth2;
using Galdezo.WebServer;
using Xunit;

namespace Galdezo.Tests.Logins
{
    public class IdentityProviderFlowTests
    {
        private sealed class QueryContext : HttpContext
        {
            public QueryContext(HttpRequest request) : base(request, null, null, null, default) { }
            protected override Task AcceptWebSocketAsync(string subProtocol) => Task.CompletedTask;
            public override Task<bool> TemplateRequestAsync(string path, IDictionary<string, object> templateInput = null) => Task.FromResult(false);
        }

        // The ResponseMode the OAuth2 provider's authorize endpoint picks for a request of an app that may get tokens.
        private static string AuthorizeResponseMode(string responseType, string responseMode)
        {
            var provider = new Provider();
            var client = new Client { ClientId = "app", RedirectUrls = new[] { "https://app.test/cb" }, RequirePkce = Client.PkceRequirement.Never };
            ((IDictionary)provider.Clients).Add(Guid.NewGuid(), client);

            var request = new HttpRequestTemplate("https://zone.test/authorize");
            NameValueCollection query = request.QueryString;
            query["client_id"] = "app";
            query["redirect_uri"] = "https://app.test/cb";
            query["response_type"] = responseType;
            query["response_mode"] = responseMode;

            Type type = typeof(Provider).Assembly.GetType("Galdezo.Server.IdentityProvider.OAuth2.AuthorizeRequest", true);
            try
            {
                object authorize = Activator.CreateInstance(type, provider, new QueryContext(request));
                return type.GetProperty("ResponseMode").GetValue(authorize).ToString();
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        [Fact]
        public void AuthorizeSendsTokensByFormPostOrFragmentButNeverInTheQuery()
        {
            Assert.Equal("FormPost", AuthorizeResponseMode("token", "form_post"));
            Assert.Equal("FormPost", AuthorizeResponseMode("id_token", "form_post"));
            Assert.Equal("Fragment", AuthorizeResponseMode("id_token", null));
            Assert.Equal("Query", AuthorizeResponseMode("code", null));
            Assert.Throws<OAuth2InvalidRequestException>(() => AuthorizeResponseMode("token", "query"));
        }
    }
}

namespace Galdezo.Tests.Server
{
    // Secrets of identity sources and credentials, on the system of the server that ServerTests starts.
    partial class ServerTests
    {
        [Fact]
        public void SecretsWithLettersBeyondAsciiComeBackAsStored()
        {
            Guid zone = Guid.NewGuid(), entity = Guid.NewGuid();
            // As an LDAP identity source keeps its bind password, and as a credential goes to an agent and back.
            Assert.Equal("Grüße2024", Galdezo.Server.BLL.Encryption.Decrypt(zone, Galdezo.Server.BLL.Encryption.Encrypt(zone, "Grüße2024", null, true)));
            Assert.Equal("Grüße2024", Galdezo.Server.BLL.Encryption.Decrypt(zone, entity, Galdezo.Server.BLL.Encryption.Encrypt(zone, entity, "Grüße2024")));
        }
    }
}
