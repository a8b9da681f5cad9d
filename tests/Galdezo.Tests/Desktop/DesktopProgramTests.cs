using System;
using System.Diagnostics;
using System.IO;
using Galdezo.Json.Rpc.Clients;
using Xunit;

namespace Galdezo.Tests.Desktop
{
    /// <summary>
    /// Starts the desktop programs as the agent and the user host start them.
    /// </summary>
    public class DesktopProgramTests
    {
        private static Process Start(string program, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            return Process.Start(start)!;
        }

        [Fact]
        public void BrowserPopupTakesASecondStartsUrlAndClosesAfterItsTime()
        {
            using Process first = Start("Browser.dll", "/open", "http://127.0.0.1:9/first", "/close-after", "1");

            // The first start listens on its session's pipe once its popup is open.
            RpcPipeClient probe = new RpcPipeClient("mutex_" + Process.GetCurrentProcess().SessionId);
            for (int i = 0; ; i++)
            {
                try { probe.Connect(200); probe.Disconnect(); break; }
                catch (Exception) when (i < 50) { }
            }

            using Process second = Start("Browser.dll", "/open", "http://127.0.0.1:9/second", "/target", "other");
            Assert.True(second.WaitForExit(10000));
            Assert.Equal(0, second.ExitCode);
            Assert.False(first.HasExited);

            Assert.True(first.WaitForExit(15000));
            Assert.Equal(0, first.ExitCode);
        }

        [Fact]
        public void ShellApiPrintsTheConfigurationFileHelpWithoutTheAgent()
        {
            using Process shell = Start("ShellAPI.dll", "-api", "configuration");
            string output = shell.StandardOutput.ReadToEnd();
            Assert.True(shell.WaitForExit(10000));
            Assert.Equal(0, shell.ExitCode);
            Assert.StartsWith("Galdezo Agent configuration file", output);
        }
    }
}
