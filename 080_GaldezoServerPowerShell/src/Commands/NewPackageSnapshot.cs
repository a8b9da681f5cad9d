/*
 * Creates a development-type snapshot on each package piped or passed in and writes each created
 * snapshot to the pipeline. Name and Description write straight into one request object built at
 * construction, so every package in a single call receives a snapshot with the same name and
 * description.
 */
using Galdezo.API.Server.V3;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using PackageSnapshot = Galdezo.API.Server.V3.PackageSnapshot;
using Package = Galdezo.Server.PowerShell.Types.Package;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoPackageSnapshot", SupportsShouldProcess = true), OutputType("PackageSnapshot")]
    public class NewPackageSnapshot : BaseCmdlet
    {
        private readonly PackageSnapshot internalObject = new PackageSnapshot(PackageSnapshotType.Development);
        
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNull]
        public Package Package { get; set; }

        [Parameter, ValidateNotNullOrEmpty]
        public string Name { get { return internalObject.Name; } set { internalObject.Name = value; } }

        [Parameter]
        public string Description { get { return internalObject.Description; } set { internalObject.Description = value; } }

        protected override void ProcessRecord(GaldezoContext context)
        {
            // Under -WhatIf or a declined -Confirm, nothing is created or written for this
            // package.
            if (ShouldProcess(Package.Name)) WriteObject(Package.GetData().Snapshots.Create(internalObject));
        }
    }
}
