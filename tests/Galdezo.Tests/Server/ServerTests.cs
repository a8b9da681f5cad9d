using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Galdezo.Server.Config;
using Galdezo.Server.Core;
using Xunit;

namespace Galdezo.Tests.Server
{
    /// <summary>
    /// The server (073) started in this process as its service host starts it, on 127.0.0.1 and a new database file
    /// that the SQL stand-in fills from the shipped scripts; stopped when the class is done.
    /// </summary>
    public sealed class RunningServer : IDisposable
    {
        private sealed class Host : Service
        {
            internal Host(string config) : base(path => Configuration.Load(config)) { }
            internal void Begin() => OnStart(Array.Empty<string>());
            internal void End() => OnStop();
        }

        private readonly string folder = Path.Combine(Path.GetTempPath(), "galdezo-server-" + Guid.NewGuid().ToString("N"));
        private readonly Host host;
        private readonly Assembly entry = Assembly.GetEntryAssembly();
        internal readonly HttpClient Http;

        public RunningServer()
        {
            var port = Loopback.FreePort();

            Directory.CreateDirectory(folder);
            var config = Path.Combine(folder, "Galdezo.Server.json");
            File.WriteAllText(config, $@"{{
  ""ServerID"": ""10000000-0000-4000-8000-000000000002"",
  ""SystemID"": ""10000000-0000-4000-8000-000000000001"",
  ""ConnectionString"": ""AttachDbFilename={folder}/Galdezo.Server.db;Initial Scripts=sql/schema.sql,sql/change-tracking.sql,sql/first-run.sql"",
  ""DataPath"": ""{folder}/data"", ""ContentPath"": ""{folder}/data/contents"", ""UIPath"": ""{folder}/ui"",
  ""Listeners"": [ {{ ""Port"": {port}, ""Address"": ""127.0.0.1"" }} ],
  ""Tasks"": {{ ""Enabled"": false }},
  ""Logging"": {{ ""Level"": ""Info"", ""Path"": ""{folder}/logs/Galdezo.Server.log"" }}
}}");
            // The start reads the program's version and name from the entry assembly, as the exe does.
            Assembly.SetEntryAssembly(typeof(Service).Assembly);
            // Other test classes of this collection point the process-wide connection elsewhere.
            Galdezo.DAL.Database.Connection = null;
            host = new Host(config);
            host.Begin();

            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(30) };
            for (var i = 0; i < 300; i++)
            {
                try { Http.GetAsync("/").GetAwaiter().GetResult(); return; }
                catch (HttpRequestException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("The server did not start: see " + folder);
        }

        public void Dispose()
        {
            Http.Dispose();
            host.End();
            Assembly.SetEntryAssembly(entry);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The server's web jobs, through the running server.</summary>
    [Collection("Database")]
    public sealed partial class ServerTests : IClassFixture<RunningServer>
    {
        private readonly RunningServer server;

        public ServerTests(RunningServer server) => this.server = server;

        [Fact]
        public void StartRecordsTheServerOnItsRow()
        {
            // The first-run row has no URL: the start writes the address it serves at.
            var row = Galdezo.Server.DAL.Servers.Get(Guid.Parse("10000000-0000-4000-8000-000000000002"), Galdezo.Cache.CacheBehavior.Bypass, Galdezo.Cache.CacheAccess.Read);
            Assert.StartsWith("http://", row.URL);
            Assert.Equal("3.9.2923.5397", row.Version);
        }

        [Fact]
        public void HandlersAnswerAsTheHiddenStringsLeaveThem()
        {
            // The version handler's path is hidden: nothing is served at /api/version.
            Assert.Equal(HttpStatusCode.NotFound, server.Http.GetAsync("/api/version").GetAwaiter().GetResult().StatusCode);
            // The REST API (058) and the plugin's handlers are registered, but SiteListener.BeginRequest adds headers
            // under hidden names, which fails every request that reaches a handler.
            Assert.Equal(HttpStatusCode.InternalServerError, server.Http.GetAsync("/service/api/v3/Zones").GetAwaiter().GetResult().StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, server.Http.PostAsync("/svc2/rpc", new StringContent("{}")).GetAwaiter().GetResult().StatusCode);
        }
    }
}
