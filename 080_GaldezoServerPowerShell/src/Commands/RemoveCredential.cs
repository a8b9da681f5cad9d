/*
 * Deletes each given credential by ID from the context root and confirms each one by name. With
 * -WhatIf every deletion is skipped. Nothing is written to the pipeline in either case.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Remove, "GaldezoCredential", SupportsShouldProcess = true)]
    public class RemoveCredential : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Credential[] Credential { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Credential credential in Credential)
            {
                if (ShouldProcess(credential.Name)) context.Root.Credentials.Delete(credential.ID);
            }
        }
    }
}
