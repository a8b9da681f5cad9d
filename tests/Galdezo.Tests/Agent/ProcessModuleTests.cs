using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Agent.Config;
using Galdezo.Agent.Module.Process.Actions;
using Galdezo.Agent.Shared;
using Xunit;
using TestAction = Galdezo.Tests.Agent.AgentActionTests.TestAction;

namespace Galdezo.Tests.Agent
{
    [Collection("Agent.Instance")]
    public class ProcessModuleTests
    {
        [Fact]
        public void RemoteDesktopWritesEachSettingOnItsLine()
        {
            string path = Path.Combine(Path.GetTempPath(), "agent-rdp-" + Guid.NewGuid().ToString("N") + ".rdp");
            IAgent previous = Galdezo.Agent.Shared.Agent.Instance;
            Galdezo.Agent.Shared.Agent.Instance = new AgentActionTests.ContentAgent(null, path);
            try
            {
                ActionHandlerBase handler = new RemoteRdp();
                var context = handler.Create(new ExecuteContext((EnvironmentContext)null), new TestAction("remoterdp", new() { ["server"] = "host1", ["remoteapp"] = "notepad", ["rdgateway"] = "gw1" }, ActionContext.User));
                using (var handlers = handler.Create(context).GetEnumerator())
                {
                    Assert.True(handlers.MoveNext());
                    handlers.Current.Execute(context);
                }

                string[] lines = File.ReadAllLines(path);
                Assert.Contains("full address:s:host1:3389", lines);
                Assert.Contains("remoteapplicationmode:i:1", lines);
                Assert.Contains("remoteapplicationname:s:notepad", lines);
                Assert.Contains("remoteapplicationprogram:s:||notepad", lines);
                Assert.Contains("gatewayusagemethod:i:1", lines);
                Assert.Contains("gatewayhostname:s:gw1", lines);
            }
            finally
            {
                Galdezo.Agent.Shared.Agent.Instance = previous;
                File.Delete(path);
            }
        }
    }
}
