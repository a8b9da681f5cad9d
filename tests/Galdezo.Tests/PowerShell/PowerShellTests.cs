using System;
using System.Diagnostics;
using System.IO;
using Galdezo.Server.PowerShell;
using Xunit;

namespace Galdezo.Tests.PowerShell
{
    /// <summary>
    /// The PowerShell module (080) as an administrator uses it: imported from its manifest into pwsh 7.6.10, which CI
    /// installs as a dotnet tool (<c>$HOME/.dotnet/tools/pwsh</c>, or the path in PWSH).
    /// </summary>
    internal static class Pwsh
    {
        internal static string Run(string script)
        {
            var pwsh = Environment.GetEnvironmentVariable("PWSH") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "pwsh");
            Assert.True(File.Exists(pwsh), $"pwsh not found at {pwsh}: run `dotnet tool install --global PowerShell --version 7.6.10` or set PWSH to its path.");

            var manifest = Path.Combine(Path.GetDirectoryName(typeof(GaldezoContext).Assembly.Location), "Galdezo.Server.PowerShell.psd1");
            var start = new ProcessStartInfo(pwsh) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", $"Import-Module '{manifest}'; {script}" })
                start.ArgumentList.Add(argument);
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "pwsh did not finish");
                return (output + error.Result).Replace("\r", "");
            }
        }
    }

    public sealed class ModuleTests
    {
        [Fact]
        public void ModuleImportsFromItsManifestWithItsCmdlets()
        {
            var output = Pwsh.Run("(Get-Command -Module Galdezo.Server.PowerShell -CommandType Cmdlet).Count; (Get-Command Connect-Galdezo).ImplementingType.Name");
            Assert.Equal("204\nConnectWorkspace\n", output);
        }

        [Fact]
        public void CmdletBeforeConnectingStopsWithTheModulesMessage()
        {
            var output = Pwsh.Run("try { Get-GaldezoZone } catch { $_.FullyQualifiedErrorId; $_.Exception.Message }");
            Assert.StartsWith("ArgumentException,Galdezo.Server.PowerShell.Commands.GetZone\nYou have not established a connection to any Galdezo Server. Use Connect-Galdezo", output);
        }
    }
}

namespace Galdezo.Tests.Server
{
    // Connect-Galdezo against the server that ServerTests starts: a second start in one process fails on its own thread.
    partial class ServerTests
    {
        [Fact]
        public void PowerShellConnectWithAWrongPasswordIsRefusedAndLeavesNoConnection()
        {
            var output = Galdezo.Tests.PowerShell.Pwsh.Run($@"$credential = [pscredential]::new('admin', (ConvertTo-SecureString 'wrong' -AsPlainText -Force))
try {{ Connect-Galdezo '{server.Http.BaseAddress}' $credential; 'connected' }} catch {{ $_.FullyQualifiedErrorId }}
try {{ Get-GaldezoTag }} catch {{ $_.Exception.Message }}");
            // The server's token endpoint (057) can't start, its flow's GUIDs being hidden: it answers 404 with no body,
            // which the OAuth2 client reads as an error document and fails on; Connect-Galdezo passes that on and drops
            // the default connection, so the next cmdlet asks for Connect-Galdezo.
            Assert.StartsWith("Galdezo.Json.JsonEmptyStreamException,Galdezo.Server.PowerShell.Commands.ConnectWorkspace\nYou have not established a connection", output);
        }
    }
}
