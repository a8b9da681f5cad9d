/*
 * Deletes each given context by ID from the context root after confirmation by name. The loop
 * variable is ctx because context already names the GaldezoContext parameter that supplies the
 * root.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Remove, "GaldezoContext", SupportsShouldProcess = true)]
    public class RemoveContext : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Context[] Context { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Context ctx in Context)
            {
                if (ShouldProcess(ctx.Name)) context.Root.Contexts.Delete(ctx.ID);
            }
        }
    }
}
