using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using Galdezo.Deploy;
using Galdezo.Deploy.FileSystem.Actions;
using Galdezo.Vfs;
using Xunit;

using Action = Galdezo.Deploy.Action;
using ActionContext = Galdezo.Agent.Shared.ActionContext;
using VariableSet = Galdezo.Agent.Shared.VariableSet;

namespace Galdezo.Tests.Deploy
{
    /// <summary>
    /// The file system actions, found by name as the plug-in system registers them and run in the order a deploy job runs them.
    /// </summary>
    public class DeployActionTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "deploy-" + Guid.NewGuid().ToString("N"));

        static DeployActionTests() => PluginSystem.LoadPlugin(typeof(FileCopy).Assembly);

        public DeployActionTests() => Directory.CreateDirectory(root);

        public void Dispose()
        {
            Galdezo.Deploy.Agent.agent = null;
            Directory.Delete(root, true);
        }

        private string Make(string relative, string text, DateTime? modified = null)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            if (modified != null) File.SetLastWriteTimeUtc(path, modified.Value);
            return path;
        }

        private string Read(string relative) => File.ReadAllText(Path.Combine(root, relative));

        private static void Run(string type, object data, List<Content> content = null, ExecuteContext execute = null)
        {
            var action = new Action { actionId = Guid.NewGuid(), type = type, name = type, context = ActionContext.Device, content = content };
            var handler = ActionHandlers.Get(action);
            var state = handler.ContextType.IsAbstract ? null : Activator.CreateInstance(handler.ContextType);
            var context = new DeployContext("http://127.0.0.1/zone");
            var variables = new VariableSet();

            handler.PreExecute(context, action, data, state, null, variables);
            handler.Execute(context, action, data, state, null, new Progress(1), false, variables, execute ?? new ExecuteContext());
            handler.PostExecute(context, action, data, state, null, variables);
        }

        /// <summary>The program's agent, handing out local files: the action's own content, or an attached one by id.</summary>
        private sealed class LocalAgent : Galdezo.Deploy.Agent
        {
            private readonly Dictionary<Guid, string> files = new Dictionary<Guid, string>();
            public string ActionContent;
            public Guid Add(string path) { var id = Guid.NewGuid(); files[id] = path; return id; }
            public override string GetContent(DeployContext context, Content content, string extension, ContentType type) => type == ContentType.Action ? ActionContent : files[content.contentId];
            public override bool OpenUrl(DeployContext context, string url, string target, bool hidden, int closeAfter) => false;
        }

        [Fact]
        public void HandlersAreFoundByTheirTypeName()
        {
            Assert.IsType<FileCopy>(ActionHandlers.Get(new Action { type = "filecopy" }));
            Assert.Throws<DeployException>(() => ActionHandlers.Get(new Action { type = "NoSuchAction" }));
        }

        [Fact]
        public void FileCopyAppliesTheCopyPolicy()
        {
            var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Make("src/a.txt", "source", old);
            Make("src/b.log", "log", old);
            Make("dst/a.txt", "newer target", old.AddDays(1));

            Run("FileCopy", new FileCopy.Data { source = Path.Combine(root, "src/a.txt"), destination = Path.Combine(root, "dst"), policy = CopyPolicy.Newer });
            Assert.Equal("newer target", Read("dst/a.txt"));

            Run("FileCopy", new FileCopy.Data { source = Path.Combine(root, "src/a.txt"), destination = Path.Combine(root, "dst"), policy = CopyPolicy.Always });
            Assert.Equal("source", Read("dst/a.txt"));

            Run("FileCopy", new FileCopy.Data { source = Path.Combine(root, "src/*.txt"), destination = Path.Combine(root, "wild"), policy = CopyPolicy.Always });
            Assert.Equal("source", Read("wild/a.txt"));
            Assert.False(File.Exists(Path.Combine(root, "wild/b.log")));

            // Exists only overwrites: a missing destination is not created.
            Run("FileCopy", new FileCopy.Data { source = Path.Combine(root, "src/a.txt"), destination = Path.Combine(root, "none"), policy = CopyPolicy.Exists });
            Assert.False(Directory.Exists(Path.Combine(root, "none")));
        }

        [Fact]
        public void ContentActionsTakeTheAgentsContent()
        {
            var agent = new LocalAgent();
            Galdezo.Deploy.Agent.agent = agent;

            // By name: the action's own content, named after it when the destination is a folder.
            agent.ActionContent = Make("cache/1", "payload");
            Run("ContentCopy", new ContentCopy.Data { content = "readme.txt", destination = Path.Combine(root, "out") + "/", policy = CopyPolicy.Newer });
            Assert.Equal("payload", Read("out/readme.txt"));

            // By id: one of the contents attached to the action.
            var id = agent.Add(Make("cache/2", "attached"));
            Run("ContentCopy", new ContentCopy.Data { contentId = id, destination = Path.Combine(root, "out/attached.txt"), policy = CopyPolicy.Newer },
                new List<Content> { new Content { contentId = id, filename = "attached.txt" } });
            Assert.Equal("attached", Read("out/attached.txt"));

            var zip = Path.Combine(root, "cache/3.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("a.txt").Open())) writer.Write("new a");
                using (var writer = new StreamWriter(archive.CreateEntry("sub/b.txt").Open())) writer.Write("new b");
            }
            Make("unzip/a.txt", "kept a");
            agent.ActionContent = zip;

            // DoesNotExist keeps the file that is there and still extracts the others.
            Run("ContentExtract", new ContentExtract.Data { content = "2.zip", destination = Path.Combine(root, "unzip"), policy = CopyPolicy.DoesNotExist });
            Assert.Equal("kept a", Read("unzip/a.txt"));
            Assert.Equal("new b", Read("unzip/sub/b.txt"));

            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
                using (var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open())) writer.Write("x");
            Assert.Throws<InvalidDataException>(() => Run("ContentExtract", new ContentExtract.Data { content = "2.zip", destination = Path.Combine(root, "unzip"), policy = CopyPolicy.Always }));
            Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
        }

        [Fact]
        public void OpenUrlIsHandedToTheWebViewThatSupportsIt()
        {
            var execute = new ExecuteContext(new List<string> { "OpenURL" });

            Run("OpenURL", new Galdezo.Deploy.Process.Actions.OpenURL.Data { url = "https://portal.invalid/start" }, execute: execute);

            var actions = (List<Galdezo.Agent.Shared.WebAction>)execute.WebActions.List()["actions"];
            var opened = Assert.Single(actions);
            Assert.Equal("OpenURL", opened["Action"]);
            Assert.Equal("https://portal.invalid/start", opened["URL"]);
        }

        [Fact]
        public void EditIniAddsSetsChangesAndRemoves()
        {
            var path = Make("app.ini", "[Main]\nName=old\nMode=fast\nGone=1\n");

            Run("EditINI", new EditINI.Data
            {
                file = path,
                edit = new List<EditINI.DataEntry>
                {
                    new EditINI.DataEntry { action = "add", section = "Main", name = "Name", value = "not added" },
                    new EditINI.DataEntry { action = "add", section = "Extra", name = "Key", value = "added" },
                    new EditINI.DataEntry { action = "change", section = "Main", name = "Mode", value = "slow" },
                    new EditINI.DataEntry { action = "change", section = "Main", name = "Missing", value = "x" },
                    new EditINI.DataEntry { action = "set", section = "Main", name = "Name", value = "new" },
                    new EditINI.DataEntry { action = "remove", section = "Main", name = "Gone" }
                }
            });

            var ini = Galdezo.Ini.IniFile.Create(path);
            Assert.Equal("new", ini.GetValue("Main", "Name"));
            Assert.Equal("slow", ini.GetValue("Main", "Mode"));
            Assert.Equal("added", ini.GetValue("Extra", "Key"));
            Assert.False(ini.ContainsKey("Main", "Missing"));
            Assert.False(ini.ContainsKey("Main", "Gone"));
        }

        [Fact]
        public void EditTextReplacesTheChosenOccurrence()
        {
            var path = Make("notes.txt", "a.b a.b a.b");

            Run("EditText", new EditText.Data
            {
                file = path,
                edit = new List<EditText.DataEntry>
                {
                    new EditText.DataEntry { search = "a.b", value = "x", occurrence = 1 },
                    new EditText.DataEntry { search = "A.B", value = "z", occurrence = -1 },
                    new EditText.DataEntry { search = "a.b", value = "<", action = "prepend", occurrence = 0, caseSensitive = true }
                }
            });

            Assert.Equal("x <a.b z", File.ReadAllText(path));
        }
    }
}
