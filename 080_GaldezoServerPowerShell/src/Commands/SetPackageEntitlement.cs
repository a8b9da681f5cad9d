using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoPackageEntitlement", SupportsShouldProcess = true)]
    [OutputType(nameof(Types.PackageEntitlement))]
    public class SetPackageEntitlement : BaseCmdlet
    {
        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.PackageEntitlement entitlement in Entitlement)
            {
                if (!ShouldProcess(entitlement.Identity?.DisplayName ?? entitlement.ID))
                    continue;

                // Request API
                WriteObject(entitlement.GetData().Patch(patch, propertiesToUpdate));    
            }
        }

        // Entitlements to update
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.PackageEntitlement[] Entitlement { get; set; }

        // Gets or sets the assignment stage of the entitlement
        [Parameter]
        public PackageEntitlementStage Stage
        {
            get { return patch.Stage; }
            set
            {
                patch.Stage = value;
                propertiesToUpdate.Add("Stage");
            }
        }

        // Gets or sets the publish stage of the entitlement
        [Parameter]
        public PackageEntitlementPublish Publish
        {
            get { return patch.Publish; }
            set
            {
                patch.Publish = value;
                propertiesToUpdate.Add("Publish");
            }
        }

        // Gets or sets if the identity is granted approver access
        [Parameter]
        public bool Approver
        {
            get { return patch.Approver; }
            set
            {
                patch.Approver = value;
                propertiesToUpdate.Add("Approver");
            }
        }

        // Gets or sets how the identity should receive software icons
        [Parameter]
        public PackageEntitlementIcons Icons
        {
            get { return patch.Icons; }
            set
            {
                patch.Icons = value;
                propertiesToUpdate.Add("Icons");
            }
        }

        // Gets or sets which events should result in publishing an entitlement
        [Parameter]
        public PackageEntitlementEvent[] Events
        {
            get { return patch.Events; }
            set
            {
                patch.Events = value;
                propertiesToUpdate.Add("Events");
            }
        }

        private readonly HashSet<string> propertiesToUpdate = new HashSet<string>();
        private readonly API.Server.V3.PackageEntitlement patch = new API.Server.V3.PackageEntitlement();
    }
}
