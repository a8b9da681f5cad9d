/*
 * Deletes each given action through its own data object, after a confirmation that names the
 * action or, when its name is null, empty or whitespace, its type. Nothing is written to the
 * pipeline.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Remove, "GaldezoAction", SupportsShouldProcess = true)]
    public class RemoveAction : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.Action[] Action { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.Action action in Action)
            {
                if (ShouldProcess(!string.IsNullOrWhiteSpace(action.Name) ? action.Name : action.Type.ToString())) action.GetData().Delete();
            }
        }
    }
}
