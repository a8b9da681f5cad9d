/*
 * Assigns a deployment to an identity, a device, a device collection or a context. Each target
 * kind has its own parameter set, and Identity is the default set. Whichever target is chosen ends
 * up in the Identity field of one API assignment object. ProcessRecord creates that assignment
 * under each piped deployment and writes the result. Stage defaults to Production.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Identity = Galdezo.Server.PowerShell.Types.Identity;
using Device = Galdezo.Server.PowerShell.Types.Device;
using DeviceCollection = Galdezo.Server.PowerShell.Types.DeviceCollection;
using Context = Galdezo.Server.PowerShell.Types.Context;

namespace Galdezo.Server.PowerShell.Commands
{
    [OutputType( new[]  { "DeploymentAssignment" } )]
    [Cmdlet( VerbsCommon.New, "GaldezoDeploymentAssignment", DefaultParameterSetName = "Identity", SupportsShouldProcess = true )]
    public class NewDeploymentAssignment : BaseCmdlet
    {
        private readonly global::Galdezo.API.Server.V3.DeploymentAssignment assignment = new global::Galdezo.API.Server.V3.DeploymentAssignment()
            { Stage = PackageEntitlementStage.Production };

        #region PowerShell Properties
        private Galdezo.Server.PowerShell.Types.Deployment deployment;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true )]
        [ValidateNotNull()]
        public Galdezo.Server.PowerShell.Types.Deployment Deployment
        {
            get => deployment;
            set => deployment = value;
        }

        [Parameter( Position = 1, Mandatory = true, ParameterSetName = "Identity" )]
        [ValidateNotNullOrEmpty()]
        public Identity Identity
        {
            get => Galdezo.Server.PowerShell.Types.Identity.NewEntity( assignment.Identity ) as Identity;
            // In the Identity set the target is stored at bind time through GetIdentity. The other
            // sets keep their wrapper object and resolve it to an identity in ProcessRecord.
            set => assignment.Identity = value.GetIdentity();
        }

        private Device device;
        [Parameter( Position = 1, Mandatory = true, ParameterSetName = "Device" )]
        [ValidateNotNullOrEmpty()]
        public Device Device
        {
            get => device;
            set => device = value;
        }

        private DeviceCollection deviceCollection;
        [Parameter( Position = 1, Mandatory = true, ParameterSetName = "DeviceCollection" )]
        [ValidateNotNullOrEmpty()]
        public DeviceCollection DeviceCollection
        {
            get => deviceCollection;
            set => deviceCollection = value;
        }

        private Context deviceContext;
        [Parameter( Position = 1, Mandatory = true, ParameterSetName = "Context" )]
        [ValidateNotNullOrEmpty()]
        public Context Context
        {
            get => deviceContext;
            set => deviceContext = value;
        }

        [Parameter()]
        public PackageEntitlementStage Stage
        {
            get => assignment.Stage;
            set => assignment.Stage = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            if( ShouldProcess( Deployment.Name ) )
            {
                if( Device != null   ) assignment.Identity = context.Root.Identities.Get( "id://" + Device.ID.ToString()  );
                if( DeviceCollection != null ) assignment.Identity = context.Root.Identities.Get( "id://" + DeviceCollection.ID.ToString());
                if( Context != null    ) assignment.Identity = context.Root.Identities.Get( "id://" + Context.ID.ToString()   );

                // The assignment object is reused for every piped deployment, so the identity and
                // stage set here carry over to each Create call.
                WriteObject( Deployment.GetData().Assignments.Create(assignment) );
            }
        }
    }
}
