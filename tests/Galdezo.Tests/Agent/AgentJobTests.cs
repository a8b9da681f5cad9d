using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Galdezo.Agent.BLL;
using Galdezo.Agent.BLL.TaskHandlers;
using Galdezo.Agent.Config;
using Galdezo.Agent.Module.FileSystem.Actions;
using Galdezo.Agent.Shared;
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Rest;
using Xunit;
using AgentDal = Galdezo.Agent.DAL;
using ServerTask = Galdezo.API.ServerAgent.V1.Task;

namespace Galdezo.Tests.Agent
{
    /// <summary>
    /// The server (073) as its own process, started from this test's output folder (where the server and its plugins are
    /// copied) with a configuration of its own: 127.0.0.1, a free port and a new database. A second start inside one
    /// process is not possible (the server tests start one; its content replicator thread cannot start twice).
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "galdezo-server-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;
        internal readonly Uri Address;

        public ServerProcess()
        {
            // The program reads Galdezo.Server.json beside itself; the host takes its folder from the real path of the dll.
            Directory.CreateDirectory(folder);
            foreach (var entry in new DirectoryInfo(AppContext.BaseDirectory).EnumerateFileSystemInfos())
                if (entry.Name is "Galdezo.Server.dll" or "Galdezo.Server.deps.json" or "Galdezo.Server.runtimeconfig.json")
                    File.Copy(entry.FullName, Path.Combine(folder, entry.Name));
                else if (entry.Name is not ("Galdezo.Server.json" or "data" or "logs"))
                    File.CreateSymbolicLink(Path.Combine(folder, entry.Name), entry.FullName);

            // A port found free may be taken by another test's listener before the server binds it, which then never
            // answers: the server is started again, on another port and with a new database.
            for (var attempt = 1; ; attempt++)
            {
                var port = Loopback.FreePort();
                Address = new Uri($"http://127.0.0.1:{port}/");
                File.WriteAllText(Path.Combine(folder, "Galdezo.Server.json"), $@"{{
  ""ServerID"": ""10000000-0000-4000-8000-000000000002"",
  ""SystemID"": ""10000000-0000-4000-8000-000000000001"",
  ""ConnectionString"": ""Initial Catalog=data/Galdezo.Server.db;Initial Scripts=sql/schema.sql,sql/change-tracking.sql,sql/first-run.sql"",
  ""DataPath"": ""data"", ""ContentPath"": ""data/contents"", ""UIPath"": ""ui"",
  ""Listeners"": [ {{ ""Port"": {port}, ""Address"": ""127.0.0.1"" }} ],
  ""Tasks"": {{ ""Enabled"": false }},
  ""Logging"": {{ ""Level"": ""Info"", ""Path"": ""logs/Galdezo.Server.log"" }}
}}");
                // Without a terminal the server runs as a service until it is stopped.
                process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(folder, "Galdezo.Server.dll"))
                {
                    WorkingDirectory = folder, UseShellExecute = false,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                });
                process.OutputDataReceived += (_, _) => { };
                process.ErrorDataReceived += (_, _) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                using var http = new HttpClient { BaseAddress = Address, Timeout = TimeSpan.FromSeconds(15) };
                for (var i = 0; i < 600 && !process.HasExited; i++)
                {
                    try { http.GetAsync("/").GetAwaiter().GetResult(); return; }
                    catch (HttpRequestException) { Thread.Sleep(100); }
                    catch (System.Threading.Tasks.TaskCanceledException) { break; }
                }
                if (attempt == 3)
                {
                    var log = Path.Combine(folder, "logs", "Galdezo.Server.log");
                    var tail = File.Exists(log) ? string.Join("\n", File.ReadLines(log).TakeLast(20)) : "no log";
                    Dispose();
                    throw new TimeoutException("The server did not start:\n" + tail);
                }
                if (!process.HasExited)
                    process.Kill(true);
                process.WaitForExit();
                foreach (var state in new[] { "data", "logs" })
                    if (Directory.Exists(Path.Combine(folder, state)))
                        Directory.Delete(Path.Combine(folder, state), true);
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The agent (003) in this process, its primary zone pointed at the server (073) that the fixture runs on 127.0.0.1,
    /// with one package in its database whose action sets use the FileSystem and Process modules.
    /// </summary>
    [Collection("Database")]
    public sealed class AgentJobTests : IClassFixture<ServerProcess>
    {
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "galdezo-agent-" + Guid.NewGuid().ToString("N"));
        private static Guid package;
        private static readonly string installed = Path.Combine(folder, "installed");
        private static readonly string launched = Path.Combine(folder, "launched");
        private static Zone zone;

        public AgentJobTests(ServerProcess server)
        {
            if (zone != null)
                return;
            // The agent's settings come from its config file under /usr/share; the zone and the database are pointed here.
            Configuration.Load(ConfigurationType.Device);
            typeof(Configuration.ConfigAgent).GetProperty("Zone").SetValue(Configuration.Agent, server.Address);
            Configuration.Agent.Database.GetType().GetProperty("Path").SetValue(Configuration.Agent.Database, Path.Combine(folder, "agent.db"));
            Directory.CreateDirectory(folder);

            // The zone and the package as a refresh stores them; then the start's database step.
            AgentDal.Database.Initialize(Configuration.Agent.Database.Path);
            var data = new AgentDal.Zone { Uri = server.Address.GetLeftPart(UriPartial.Authority), Device = Guid.Empty };
            AgentDal.Zones.Add(data);
            var snapshot = new AgentDal.PackageSnapshot { ID = Guid.NewGuid(), Version = 1, Name = "1", Type = (int)ExecuteContextStage.Production, CreatedAt = DateTime.UtcNow };
            snapshot.ActionSets.Add(ActionSet(ActionSetType.Install, "dircreate", new() { ["path"] = installed }));
            snapshot.ActionSets.Add(ActionSet(ActionSetType.Uninstall, "dirdelete", new() { ["path"] = installed }));
            snapshot.ActionSets.Add(ActionSet(ActionSetType.Launch, "processstart", new() { ["name"] = "/usr/bin/touch", ["parameters"] = launched, ["wait"] = true }));
            var stored = new AgentDal.Package { Parent = data.ID, Name = "Tools", Type = "App", Enabled = true, Offline = true };
            stored.Snapshots.Add(snapshot);
            AgentDal.Packages.Add(stored);
            package = stored.ID;
            Database.Initialize();

            // The module file pattern is hidden, so the start registers no module: the FileSystem and Process modules are registered here.
            ModuleLoader.LoadModule(typeof(DirCreate).Assembly);
            ModuleLoader.LoadModule(Path.Combine(AppContext.BaseDirectory, "Galdezo.Agent.Module.Process.dll"));
            zone = Zones.Primary;
        }

        private static AgentDal.ActionSet ActionSet(ActionSetType type, string action, Dictionary<string, object> settings)
        {
            var set = new AgentDal.ActionSet { ID = Guid.NewGuid(), Type = (int)type, Name = type.ToString() };
            set.Actions.Add(new AgentDal.Action { ID = Guid.NewGuid(), Name = action, Type = action, Context = (int)ActionContext.Device, Settings = settings });
            return set;
        }

        private static Galdezo.Agent.BLL.Task RunRemote(string type)
        {
            var task = new RemoteTask(new ExecuteContext(EnvironmentContextToken.Get(zone)), new ServerTask
            {
                ID = Guid.NewGuid(),
                Type = type,
                Settings = new Dictionary<string, object> { ["package"] = package.ToString() }
            });
            try { zone.Tasks.Start(task, true); } catch (AgentException) { }
            return task;
        }

        [Fact]
        public void RefusedRefreshLeavesTheZoneOnItsCacheAndKeepsItsEvents()
        {
            // The server's handlers answer 500 (hidden header names in its listener): the ping fails and nothing is sent.
            var pending = new AgentDal.Event { Parent = zone.ID, Type = 1, CreatedAt = DateTime.UtcNow };
            AgentDal.Events.Add(pending);
            var refresh = zone.Refresh(EnvironmentContextToken.Get(zone), ZoneRefreshType.FullRefresh, TriggerEvent.None, waitForRefresh: true);

            Assert.Equal(TaskState.Success, refresh.State);
            Assert.Equal(ZoneState.Offline, zone.State);
            Assert.Equal(Guid.Empty, zone.Device);
            Assert.Equal(DateTime.MinValue, zone.ContactedAt);
            Assert.Contains(pending.ID, AgentDal.Events.Fetch(zone.ID).Select(e => e.ID));
        }

        [Fact]
        public void RemoteTasksInstallAndUninstallThePackageThroughItsActionSets()
        {
            var install = RunRemote("package-install");
            Assert.True(Directory.Exists(installed), install.State + " " + string.Join(",", install.Result ?? new()));

            var uninstall = RunRemote("package-uninstall");
            Assert.False(Directory.Exists(installed), uninstall.State.ToString());
        }

        [Fact]
        public void RemoteTaskLaunchesThePackageThroughItsActionSet()
        {
            var launch = RunRemote("package-launch");
            Assert.True(File.Exists(launched), launch.State + " " + string.Join(",", launch.Result ?? new()));
        }

        // Zones of their own beside the primary one, so that the cases below leave it as it is.
        private static Zone OtherZone(string uri) => (Zone)typeof(Zones).GetMethod("GetOrCreate", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { EnvironmentContextToken.System, Guid.NewGuid(), new Uri(uri) });

        [Fact]
        public void RefreshThatChangesTheZoneIdFindsTheZoneByItsNewId()
        {
            var other = OtherZone("http://127.0.0.1:9/");
            var previous = other.ID;
            var info = new Galdezo.API.ServerAgent.V1.Zone { ID = Guid.NewGuid(), Device = new() { ID = Guid.NewGuid() } };
            typeof(Zone).GetMethod("ApplyRefresh", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(other, new object[] { new Galdezo.API.ServerAgent.V1.RefreshRequest(), info });

            Assert.Same(other, Database.Zones.Get(EnvironmentContextToken.System, info.ID));
            Assert.Null(Database.Zones.Get(EnvironmentContextToken.System, previous));
        }

        [Fact]
        public void SessionsAreListedWhileOneIsCreated()
        {
            var other = OtherZone("http://127.0.0.1:10/");
            var create = typeof(WebSessions).GetMethod("CreateSession", BindingFlags.NonPublic | BindingFlags.Instance);
            create.Invoke(other.Sessions, null);
            var listed = 0;
            foreach (var session in other.Sessions.List())
            {
                create.Invoke(other.Sessions, null);
                listed++;
            }
            Assert.Equal(1, listed);
        }

        [Fact]
        public void OwnerOfALocalConnectionIsTheProcessThatOpenedIt()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var client = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { "-c", $"exec 3<>/dev/tcp/127.0.0.1/{((IPEndPoint)listener.LocalEndpoint).Port}; read -u 3" } });
            try
            {
                using var accepted = listener.AcceptSocket();
                var owner = typeof(Zones).Assembly.GetType("TcpPortOwnerLookup").GetMethod("GetOwningProcessId", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { (IPEndPoint)accepted.RemoteEndPoint });
                Assert.Equal(client.Id, (int?)owner);
            }
            finally
            {
                client.Kill();
                listener.Stop();
            }
        }

        [Fact]
        public void BatchEnqueuedAsTheWorkerStopsIsRun()
        {
            var agent = typeof(Zones).Assembly;
            var dispatcher = Activator.CreateInstance(agent.GetType("TriggerDispatcher"), true);
            var handlers = Array.CreateInstance(agent.GetType("TriggerHandler"), 1);
            handlers.SetValue(Activator.CreateInstance(agent.GetType("PackageActionTrigger"), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { new AgentDal.Trigger { Entity = new AgentDal.EntityRef { ID = Guid.NewGuid() }, Data = new() } }, null), 0);
            var enqueue = dispatcher.GetType().GetMethod("EnqueueBatch", BindingFlags.NonPublic | BindingFlags.Instance);
            var completed = agent.GetType("TriggerDispatcher+TriggerBatch").GetField("completed", BindingFlags.NonPublic | BindingFlags.Instance);

            // Each batch is enqueued as soon as the one before has run, while its worker may still be stopping.
            for (var i = 0; i < 10000; i++)
            {
                var done = (ManualResetEvent)completed.GetValue(enqueue.Invoke(dispatcher, new object[] { EnvironmentContextToken.System, handlers }));
                var waited = Stopwatch.StartNew();
                while (!done.WaitOne(0))
                    Assert.True(waited.Elapsed < TimeSpan.FromSeconds(5), $"Batch {i} was not run.");
            }
        }

        [Fact]
        public void ItemOfAPackageMissingFromTheZoneIsDisabledOnRefresh()
        {
            var other = OtherZone("http://127.0.0.1:11/");
            var data = new AgentDal.Workspace { ID = Guid.NewGuid(), Parent = other.ID, UserName = "bob" };
            data.Items.Add(new AgentDal.WorkspaceItem
            {
                ID = "missing", Offline = true, Snapshot = new() { ID = Guid.NewGuid() },
                Package = new AgentDal.EntityRef { ID = Guid.NewGuid(), Type = (int)EntityType.Package }
            });
            var workspace = (Workspace)Activator.CreateInstance(typeof(Workspace), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { other, data }, null);
            typeof(WorkspaceItems).GetMethod("RefreshItems", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(workspace.Items, new object[] { EnvironmentContextToken.System });

            Assert.False(workspace.Items.Get(EnvironmentContextToken.System, "missing").Enabled);
        }

        [Fact]
        public void UploadIsSentAgainWithItsBodyAfterTheDeviceTokenIsRefreshed()
        {
            var (listener, address) = Loopback.Listen();
            using var _ = listener;
            var pool = typeof(Zone).GetProperty("ServerPool", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(OtherZone(address));
            pool.GetType().GetMethod("SetToken", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pool, new object[] { new OAuth2Token(new Dictionary<string, object>
            {
                ["access_token"] = "expired", ["refresh_token"] = "refresh", ["expires_in"] = 3600, ["token_type"] = "Bearer"
            }) });

            // The first upload is refused as expired, the token is refreshed and the upload is sent again.
            var stored = Guid.NewGuid();
            var uploads = new List<string>();
            var server = System.Threading.Tasks.Task.Run(() =>
            {
                while (uploads.Count < 2)
                {
                    var context = listener.GetContext();
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    using var output = context.Response.OutputStream;
                    if (context.Request.Url.AbsolutePath == "/auth/token")
                        JsonSerializer.ToStream(new Dictionary<string, object> { ["access_token"] = "fresh", ["refresh_token"] = "refresh", ["expires_in"] = 3600, ["token_type"] = "Bearer" }, output);
                    else if (uploads.Count == 0)
                    {
                        uploads.Add(body);
                        context.Response.StatusCode = 401;
                        JsonSerializer.ToStream(new RestErrorResponse { Error = new RestPrimaryError { Code = "AUTH002", Message = "The token has expired." } }, output);
                    }
                    else
                    {
                        uploads.Add(body);
                        JsonSerializer.ToStream(new Galdezo.API.ServerAgent.V1.AddContentResponse { Contents = { new() { ID = stored } } }, output);
                    }
                }
            });

            var id = pool.GetType().GetMethod("UploadContent", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(pool, new object[] { "notes.txt", new MemoryStream(Encoding.UTF8.GetBytes("hello")), null, null });
            server.Wait();

            Assert.Equal(stored, id);
            Assert.Contains("hello", uploads[1]);
        }
    }
}
