/*
 * Moves each ActionSet passed in, directly or through the pipeline, to the index given by Position
 * by calling Move on its underlying data object. There is one call per item, and ShouldProcess
 * with the set's name gates each move.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Move, "GaldezoActionSet", SupportsShouldProcess = true)]
    public class MoveActionSet : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.ActionSet[] ActionSet { get; set; }
        [Parameter(Position = 1, Mandatory = true)]
        public int Position { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var poObject in ActionSet)
                if (ShouldProcess(poObject.Name))
                    poObject.GetData().Move(Position);
        }
    }
}
