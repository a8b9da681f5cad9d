using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Galdezo.API.Server.V3;
using Galdezo.Json;
using Xunit;

namespace Galdezo.Tests.API
{
    // The PowerShell module's client model (ServiceRoot over RestClient) against a server end
    // that answers with the names the server's REST model gives the zone.
    public class ServerV3EntityWireTests
    {
        [Fact]
        public void ZoneIsReadAndPatchedWithTheServersNames()
        {
            var zoneId = Guid.NewGuid();
            var requests = new List<(string Method, string Path, string Authorization, string Body)>();
            var (listener, address) = Loopback.Listen();
            using var _ = listener;
            var server = System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    var context = listener.GetContext();
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    requests.Add((context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], body));
                    var entity = i == 0
                        ? "{\"id\":\"" + Guid.NewGuid() + "\"}"
                        : "{\"id\":\"" + zoneId + "\",\"name\":\"" + (i == 1 ? "Main" : "Renamed") + "\",\"enabled\":true,\"primary\":true,"
                          + "\"virtualHost\":\"main.example.test\",\"hstsMaxAge\":365}";
                    var data = Encoding.UTF8.GetBytes(entity);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            });

            var root = new ServiceRoot(new ApiClient(new Uri(address + "api/v3"), "secret"));
            var zone = root.System.Zones.Get(zoneId);
            var patched = zone.Patch(new Zone { Name = "Renamed" }, new HashSet<string> { "name" });
            server.Wait();

            Assert.Equal(zoneId, zone.ID);
            Assert.Equal("Main", zone.Name);
            Assert.True(zone.Primary);
            Assert.Equal("main.example.test", zone.VirtualHost);
            Assert.Equal(365, zone.HstsMaxAge);
            Assert.Equal("Renamed", patched.Name);

            Assert.Equal(("GET", "/api/v3/zones/" + zoneId), (requests[1].Method, requests[1].Path));
            Assert.Equal("Bearer secret", requests[1].Authorization);
            Assert.Equal(("PATCH", "/api/v3/zones/" + zoneId), (requests[2].Method, requests[2].Path));
            var sent = (Dictionary<string, object>)JsonSerializer.FromString(requests[2].Body);
            Assert.Equal("Renamed", sent["name"]);
            Assert.False(sent.ContainsKey("virtualHost"));
        }
    }
}
