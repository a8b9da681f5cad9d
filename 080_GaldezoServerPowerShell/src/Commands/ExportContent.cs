/*
 * Downloads a content item to a local path, optionally extracting it, and writes a FileInfo for
 * that path once the download returns.
 */
using System.IO;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Content = Galdezo.Server.PowerShell.Types.Content;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsData.Export, "GaldezoContent", SupportsShouldProcess = true)]
    [OutputType(typeof(FileInfo))]
    public class ExportContent: BaseCmdlet
    {
        [Parameter(Position=0,ValueFromPipeline=true,Mandatory=true)]
        [ValidateNotNull]
        public Content Content { get; set; }
        [Parameter(Position=1,Mandatory=true)]
        [ValidateNotNullOrEmpty]
        public string Path { get; set; }
        [Parameter]
        public SwitchParameter Extract { get; set; }
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(Path, "Export"))
            {
                var cont = Content?.GetData();
                // Path and the Extract switch go straight to the root's content download, and the
                // FileInfo written after it describes Path whatever Extract did there.
                context.Root.Contents.Download(cont, Path, Extract);
                WriteObject(new FileInfo(Path));
            }
        }
    }
}
