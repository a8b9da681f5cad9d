using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Agent.Module.FileSystem.Actions;
using Galdezo.Agent.Shared;
using Xunit;
using Action = Galdezo.Agent.Shared.Action;
using Credential = Galdezo.Agent.Shared.Credential;

namespace Galdezo.Tests.Agent
{
    [Collection("Agent.Instance")]
    public class AgentActionTests
    {
        internal sealed class TestAction : Action
        {
            public TestAction(string type, Dictionary<string, object> settings, ActionContext context = ActionContext.Device)
            {
                Type = type;
                Settings = settings;
                Context = context;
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

        private sealed class TestAttribute : Galdezo.Agent.Shared.Attribute
        {
            public TestAttribute(ContentRef link) => Link = link;
        }

        internal sealed class ContentAgent(Uri content, string tempFile = null) : IAgent
        {
            public Uri GetContent(ExecuteContext context, ContentRef contentRef, bool executable = false) => content;
            public Credential GetCredential(EnvironmentContext context, Guid id) => throw new NotImplementedException();
            public string GetTempFile(string extension = null) => tempFile;
            public PingResult Ping(bool force = false) => throw new NotImplementedException();
            public string AgentPing(string echo) => throw new NotImplementedException();
            public bool IsOfflineSupported() => throw new NotImplementedException();
            public bool Refresh(ZoneRefreshType type, TriggerEvent trigger, bool wait) => throw new NotImplementedException();
            public string ProcessEncodedZoneData() => throw new NotImplementedException();
            public bool TryInitializeEmptyZone(string zone) => throw new NotImplementedException();
            public bool SetPromptZoneSetting(PromptZoneSetting setting) => throw new NotImplementedException();
            public string GetWebLink(EnvironmentContext context, string url) => throw new NotImplementedException();
        }

        [Fact]
        public void ContentExtractRefusesAnEntryOutsideTheDestination()
        {
            string root = Directory.CreateTempSubdirectory("agent-extract-").FullName;
            string zipPath = Path.Combine(root, "content.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("inside.txt").Open())) writer.Write("in");
                using (var writer = new StreamWriter(zip.CreateEntry("../outside.txt").Open())) writer.Write("out");
            }

            var action = new TestAction("contentextract", new() { ["destination"] = Path.Combine(root, "dest") });
            action.Attributes["Source"] = new TestAttribute(new ContentRef { FileName = "content.zip" });
            IAgent previous = Galdezo.Agent.Shared.Agent.Instance;
            Galdezo.Agent.Shared.Agent.Instance = new ContentAgent(new Uri(zipPath));
            try
            {
                ActionHandlerBase handler = new ContentExtract();
                var context = handler.Create(new ExecuteContext((EnvironmentContext)null), action);
                Assert.Throws<InvalidDataException>(() => { foreach (var contextHandler in handler.Create(context)) contextHandler.Execute(context); });
                Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            }
            finally
            {
                Galdezo.Agent.Shared.Agent.Instance = previous;
                Directory.Delete(root, true);
            }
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
