/*
 * Clones a package snapshot under a new name and writes the resulting package to the pipeline,
 * with the Publish stage defaulting to Development.
 */
using System;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Package = Galdezo.Server.PowerShell.Types.Package;
using PackageSnapshot = Galdezo.Server.PowerShell.Types.PackageSnapshot;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Copy, "GaldezoPackage", SupportsShouldProcess = true)]
    [OutputType(typeof(Package))]
    public class CopyPackage: BaseCmdlet
    {
        [Parameter(Position=0,ValueFromPipeline=true,Mandatory=true)]
        [ValidateNotNull]
        public PackageSnapshot Snapshot { get; set; }
        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }
        [Parameter]
        public PackageEntitlementStage Publish { get; set; } = PackageEntitlementStage.Development;
        protected override void ProcessRecord(GaldezoContext context)
        {
            // The confirmation target is the snapshot's name, or its Type when the name is null,
            // empty or whitespace, so unnamed snapshots still show a label in -WhatIf and -Confirm
            // prompts.
            if (ShouldProcess(!string.IsNullOrWhiteSpace(Snapshot.Name)? Snapshot.Name : Snapshot.Type.ToString()))
            {
                WriteObject(Snapshot.GetData().Clone(Name, Publish));
            }
        }
    }
}
