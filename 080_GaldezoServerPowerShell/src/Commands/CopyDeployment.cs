/*
 * Clones a deployment under a new name by calling Clone on the deployment's underlying API object
 * and writing the result to the pipeline.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Copy, "GaldezoDeployment", SupportsShouldProcess = true)]
    [OutputType("Deployment")]
    public class CopyDeployment : BaseCmdlet
    {
        private Deployment _deployment;

        private string _name;

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNull]
        public Deployment Deployment
        {
            get => _deployment;
            set => _deployment = value;
        }

        [Parameter(Position = 1, Mandatory = true), ValidateNotNullOrEmpty]
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            // If ShouldProcess declines, as under -WhatIf, nothing is cloned and nothing is
            // written to the output.
            if (!ShouldProcess(Deployment.Name))
                return;

            WriteObject(Deployment.GetData().Clone(Name));
        }
    }
}
