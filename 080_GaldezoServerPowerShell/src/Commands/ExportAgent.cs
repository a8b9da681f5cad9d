/*
 * Downloads an agent from the server to a local path, once per piped agent, after a ShouldProcess
 * check on that path.
 */
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Agent = Galdezo.Server.PowerShell.Types.Agent;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsData.Export, "GaldezoAgent", SupportsShouldProcess = true)]
    public class ExportAgent: BaseCmdlet
    {
        [Parameter(Position=0,ValueFromPipeline=true,Mandatory=true)]
        [ValidateNotNull]
        public Agent Agent { get; set; }
        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Path { get; set; }
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(Path, "Export"))
            {
                var ag = Agent?.GetData();
                // The agent's data is handed to the root's agent collection, which writes it to
                // Path; nothing is written to the pipeline.
                context.Root.Agents.Download(ag, Path);
            }
        }
    }
}
