/*
 * Moves each Action passed in, directly or through the pipeline, to the index given by Position by
 * calling Move on its underlying data object. There is one call per item, and each call is gated
 * by ShouldProcess with the action's name, so -WhatIf and -Confirm apply.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Move, "GaldezoAction", SupportsShouldProcess = true)]
    public class MoveAction : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.Action[] Action { get; set; }
        [Parameter(Position = 1, Mandatory = true)]
        public int Position { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var poObject in Action)
                if (ShouldProcess(poObject.Name))
                    poObject.GetData().Move(Position);
        }
    }
}
