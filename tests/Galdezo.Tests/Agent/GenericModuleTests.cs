using System.Collections.Generic;
using Galdezo.Agent.Module.Generic.Actions;
using Galdezo.Agent.Shared;
using Xunit;
using TestAction = Galdezo.Tests.Agent.AgentActionTests.TestAction;

namespace Galdezo.Tests.Agent
{
    public class GenericModuleTests
    {
        [Fact]
        public void CancelledPromptTakesTheCancelAction()
        {
            // Outside a user session the prompt cannot be shown and counts as Cancel,
            // which by default skips the package instead of continuing.
            ActionHandlerBase handler = new PromptUser();
            var context = handler.Create(new ExecuteContext((EnvironmentContext)null), new TestAction("promptuser", new() { ["message"] = "Go on?", ["buttons"] = "OKCancel" }, ActionContext.User));

            var ex = Assert.Throws<AgentException>(() => { foreach (var contextHandler in handler.Create(context)) contextHandler.Execute(context); });
            Assert.Equal(ResumeAction.SkipPackage, ex.ResumeAction);
        }
    }
}
