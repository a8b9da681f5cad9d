/*
 * Publishes each given package snapshot to a stage, which is Production unless -Stage is bound,
 * and writes each publish result to the pipeline. The same Stage, Name and Description apply to
 * every snapshot in the call. Name and Description are passed as null when they are omitted.
 */
using System;
using Galdezo.API.Server.V3;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using PackageSnapshot = Galdezo.Server.PowerShell.Types.PackageSnapshot;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsData.Publish, "GaldezoPackageSnapshot", SupportsShouldProcess = true), OutputType("PackageSnapshot")]
    public class PublishPackageSnapshot : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public PackageSnapshot[] Snapshot { get; set; }

        [Parameter(Position = 1)]
        public PackageEntitlementStage Stage { get; set; } = PackageEntitlementStage.Production;

        [Parameter]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (PackageSnapshot snapshot in Snapshot)
            {
                // The confirmation target is the snapshot name, or the snapshot type when the name
                // is null, empty or whitespace.
                if (ShouldProcess(!string.IsNullOrWhiteSpace(snapshot.Name) ? snapshot.Name : snapshot.Type.ToString()))
                {
                    WriteObject(snapshot.GetData().Publish(Stage, Name, Description));
                }
            }
        }
    }
}
