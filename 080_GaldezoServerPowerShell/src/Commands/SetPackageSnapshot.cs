/*
 * Applies one partial update to every snapshot passed in, after a ShouldProcess confirmation for
 * each item. Setting Name or Description writes into a shared patch object and records that
 * property's name, so the Patch call only receives fields the caller actually bound. Snapshots
 * declined at the prompt are skipped, and each patched result is written to the pipeline.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoPackageSnapshot", SupportsShouldProcess = true)]
    [OutputType(nameof(Types.PackageSnapshot))]
    public class SetPackageSnapshot : BaseCmdlet
    {
        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.PackageSnapshot snapshot in Snapshot)
            {
                // The confirmation label is the snapshot name when it has non-whitespace text, and
                // otherwise the snapshot type.
                if (!ShouldProcess(!string.IsNullOrWhiteSpace(snapshot.Name) ? snapshot.Name : snapshot.Type.ToString()))
                    continue;

                // Request API
                WriteObject(snapshot.GetData().Patch(patch, propertiesToUpdate));
            }
        }

        // Package Snapshots to update
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.PackageSnapshot[] Snapshot { get; set; }

        // Gets or sets the name of the package snapshot
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get { return patch.Name; }
            set
            {
                patch.Name = value;
                propertiesToUpdate.Add("Name");
            }
        }

        // Gets or sets the description of the snapshot
        [Parameter]
        public string Description
        {
            get { return patch.Description; }
            set
            {
                patch.Description = value;
                propertiesToUpdate.Add("Description");
            }
        }

        /// <summary>
        /// Holds the names of bound properties and is passed with the patch as the field mask. As
        /// an instance field, it is shared by every ProcessRecord call for piped input.
        /// </summary>
        private readonly HashSet<string> propertiesToUpdate = new HashSet<string>();
        private readonly API.Server.V3.PackageSnapshot patch = new API.Server.V3.PackageSnapshot();
    }
}
