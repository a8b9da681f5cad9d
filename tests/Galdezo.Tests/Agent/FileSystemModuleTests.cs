using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Galdezo.Agent.Module.FileSystem.Actions;
using Galdezo.Agent.Shared;
using Xunit;
using TestAction = Galdezo.Tests.Agent.AgentActionTests.TestAction;

namespace Galdezo.Tests.Agent
{
    public class FileSystemModuleTests
    {
        private static string EditFile(byte[] content, Dictionary<string, object> edit)
        {
            string path = Path.Combine(Path.GetTempPath(), "agent-edittext-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllBytes(path, content);
            try
            {
                ActionHandlerBase handler = new EditText();
                var context = handler.Create(new ExecuteContext((EnvironmentContext)null), new TestAction("edittext", new() { ["file"] = path, ["variables"] = false, ["edit"] = new List<object> { edit } }));
                foreach (var contextHandler in handler.Create(context))
                    contextHandler.Execute(context);
                return File.ReadAllText(path, Encoding.UTF8);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void EditTextRegexMatchesTheSearchAsAnExpression()
        {
            string text = EditFile(Encoding.ASCII.GetBytes("a=1\nkey=old\nb=2\n"),
                new() { ["action"] = "regex", ["search"] = "key=.*", ["value"] = "key=new", ["occurrence"] = 0 });

            Assert.Contains("key=new", text);
            Assert.DoesNotContain("key=old", text);
        }

        [Fact]
        public void EditTextKeepsCharactersOutsideAscii()
        {
            string text = EditFile(new UTF8Encoding(false).GetBytes("name=Jürgen\nkey=old\n"),
                new() { ["action"] = "replace", ["search"] = "old", ["value"] = "new", ["occurrence"] = 0 });

            Assert.Equal("name=Jürgen\nkey=new\n", text);
        }
    }
}
