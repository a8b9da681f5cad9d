/*
 * Implements the Get-GaldezoTagEntity cmdlet, which writes the entities attached to each bound
 * tag. Results stream out per record and are not buffered for a later step.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoTagEntity")]
    [OutputType("Entity")]
    public class GetTagEntity : BaseCmdlet
    {
        [Parameter(Position = 0, ParameterSetName = "Tag", Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public Types.Tag[] Tag { get; set; } = null;

        protected override void ProcessRecord(GaldezoContext context)
        {
            // Each tag's entity list is enumerated, so entities from several tags arrive as one
            // flat stream.
            foreach (var tag in Tag)
                WriteObject(tag.GetData().Entities.List(), true);
        }
    }
}
