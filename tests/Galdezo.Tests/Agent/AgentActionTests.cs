using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Module.FileSystem.Actions;
using Galdezo.Agent.Shared;
using Xunit;
using Action = Galdezo.Agent.Shared.Action;

namespace Galdezo.Tests.Agent
{
    public class AgentActionTests
    {
        private sealed class TestAction : Action
        {
            public TestAction(string type, Dictionary<string, object> settings)
            {
                Type = type;
                Settings = settings;
                Context = ActionContext.Device;
            }
        }

        [Fact]
        public void ModuleActionRunsThroughTheHandlerBase()
        {
            string path = Path.Combine(Path.GetTempPath(), "agent-delete-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "x");

            ActionHandlerBase handler = new FileDelete();
            var context = handler.Create(new ExecuteContext((EnvironmentContext)null), new TestAction("filedelete", new() { ["source"] = path }));
            foreach (var contextHandler in handler.Create(context))
                contextHandler.Execute(context);

            Assert.False(File.Exists(path));
        }

        [Fact]
        public void APackageIsEnteredOnceAnExecution()
        {
            var context = new ExecuteContext((EnvironmentContext)null);
            var package = Guid.NewGuid();

            Assert.True(EnvironmentContextToken.TryEnterExecute(context, package));
            Assert.False(EnvironmentContextToken.TryEnterExecute(context, package));
            EnvironmentContextToken.ExitExecute(context, package);
            Assert.True(EnvironmentContextToken.TryEnterExecute(context, package));
        }
    }
}
