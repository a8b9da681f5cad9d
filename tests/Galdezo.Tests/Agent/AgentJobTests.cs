using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Galdezo.Agent.BLL;
using Galdezo.Agent.BLL.TaskHandlers;
using Galdezo.Agent.Config;
using Galdezo.Agent.Module.FileSystem.Actions;
using Galdezo.Agent.Shared;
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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Address = new Uri($"http://127.0.0.1:{port}/");

            // The program reads Galdezo.Server.json beside itself; the host takes its folder from the real path of the dll.
            Directory.CreateDirectory(folder);
            foreach (var entry in new DirectoryInfo(AppContext.BaseDirectory).EnumerateFileSystemInfos())
                if (entry.Name is "Galdezo.Server.dll" or "Galdezo.Server.deps.json" or "Galdezo.Server.runtimeconfig.json")
                    File.Copy(entry.FullName, Path.Combine(folder, entry.Name));
                else if (entry.Name is not ("Galdezo.Server.json" or "data" or "logs"))
                    File.CreateSymbolicLink(Path.Combine(folder, entry.Name), entry.FullName);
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

            using var http = new HttpClient { BaseAddress = Address };
            for (var i = 0; i < 600 && !process.HasExited; i++)
            {
                try { http.GetAsync("/").GetAwaiter().GetResult(); return; }
                catch (HttpRequestException) { Thread.Sleep(100); }
            }
            Dispose();
            throw new TimeoutException("The server did not start.");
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
    }
}
