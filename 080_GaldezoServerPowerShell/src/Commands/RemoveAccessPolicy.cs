/*
 * Deletes access policies by ID from the context root and asks for confirmation by name for each
 * one. Piped policies arrive one per ProcessRecord call, while an array passed as an argument is
 * looped through in a single call.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Remove, "GaldezoAccessPolicy", SupportsShouldProcess = true)]
    public class RemoveAccessPolicy : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public AccessPolicy[] AccessPolicy { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (AccessPolicy accessPolicy in AccessPolicy)
            {
                if (ShouldProcess(accessPolicy.Name)) context.Root.AccessPolicies.Delete(accessPolicy.ID);
            }
        }
    }
}
