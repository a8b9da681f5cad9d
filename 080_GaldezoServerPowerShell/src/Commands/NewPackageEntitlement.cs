/*
 * Creates one entitlement on a package for a chosen target and writes the created entitlement to
 * the pipeline. The target comes from exactly one of four parameter sets. An Identity argument is
 * converted straight into the pending request, while a device, device collection or context is
 * only stored and is turned into an identity during ProcessRecord. The package may be piped in, so
 * ProcessRecord runs once per package and hands the same request object to each package's
 * entitlement collection.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using PackageEntitlement = Galdezo.API.Server.V3.PackageEntitlement;
using Package = Galdezo.Server.PowerShell.Types.Package;
using Identity = Galdezo.Server.PowerShell.Types.Identity;
using Device = Galdezo.Server.PowerShell.Types.Device;
using DeviceCollection = Galdezo.Server.PowerShell.Types.DeviceCollection;
using Context = Galdezo.Server.PowerShell.Types.Context;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoPackageEntitlement", SupportsShouldProcess = true, DefaultParameterSetName = "Identity"), OutputType("PackageEntitlement")]
    public class NewPackageEntitlement : BaseCmdlet
    {
        /// <summary>
        /// Pending request that the property setters fill. Stage and Publish start as Production
        /// and Workspace and keep those values unless -Stage or -Publish is bound.
        /// </summary>
        private readonly PackageEntitlement internalObject = new PackageEntitlement
        {
            Stage = PackageEntitlementStage.Production,
            Publish = PackageEntitlementPublish.Workspace
        };
        
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNull]
        public Package Package { get; set; }

        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "Identity"), ValidateNotNullOrEmpty]
        public Identity Identity { get { return (Identity.NewEntity(internalObject.Identity) as Identity); } set { internalObject.Identity = value.GetIdentity(); } }

        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "Device"), ValidateNotNullOrEmpty]
        public Device Device { get; set; }

        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "DeviceCollection"), ValidateNotNullOrEmpty]
        public DeviceCollection DeviceCollection { get; set; }

        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "Context"), ValidateNotNullOrEmpty]
        public Context Context { get; set; }

        [Parameter]
        public PackageEntitlementStage Stage { get { return internalObject.Stage; } set { internalObject.Stage = value; } }

        [Parameter]
        public PackageEntitlementPublish Publish { get { return internalObject.Publish; } set { internalObject.Publish = value; } }

        [Parameter]
        public PackageEntitlementIcons Icons { get { return internalObject.Icons; } set { internalObject.Icons = value; } }

        [Parameter]
        public PackageEntitlementEvent[] Events { get { return internalObject.Events; } set { internalObject.Events = value; } }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(Package.Name))
            {
                // At most one of these three branches fires, because Device, DeviceCollection and
                // Context sit in separate parameter sets. Each looks up the identity by a prefixed
                // key; a device with ID 42, for example, is looked up as DEVICE/42. In the
                // Identity set none of them fire, and the identity set by that parameter is kept.
                if (Device != null) internalObject.Identity = context.Root.Identities.Get("DEVICE/" + Device.ID.ToString());
                if (DeviceCollection != null) internalObject.Identity = context.Root.Identities.Get("DEVICECOLLECTION/" + DeviceCollection.ID.ToString());
                if (Context != null) internalObject.Identity = context.Root.Identities.Get("CONTEXT/" + Context.ID.ToString());
                WriteObject(Package.GetData().Entitlements.Create(internalObject));
            }
        }
    }
}
