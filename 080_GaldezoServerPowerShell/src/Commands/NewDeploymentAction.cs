/*
 * Adds a package action to a deployment. Package, Enabled, IgnoreErrors and ActionSet are bound
 * into one API action object, while the target deployment is held separately and can come from the
 * pipeline. ProcessRecord creates the action through the Actions collection of that deployment's
 * API data and writes the result.
 */
using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Deployment = Galdezo.Server.PowerShell.Types.Deployment;
using Package = Galdezo.Server.PowerShell.Types.Package;
using Entity = Galdezo.Server.PowerShell.Types.Entity;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.New, "GaldezoDeploymentAction", SupportsShouldProcess = true)]
    [OutputType( new[] { "DeploymentAction" } )]
    public class NewDeploymentAction : BaseCmdlet
    {
        // Type is fixed to Package and is not offered as a parameter. Enabled defaults to true.
        private readonly global::Galdezo.API.Server.V3.DeploymentAction action = new global::Galdezo.API.Server.V3.DeploymentAction()
            { Enabled = true, Type = DeploymentActionType.Package };

        #region PowerShell Properties
        private Galdezo.Server.PowerShell.Types.Deployment deployment;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true )]
        [ValidateNotNull()]
        public Galdezo.Server.PowerShell.Types.Deployment Deployment
        {
            get => deployment;
            set => deployment = value;
        }

        [Parameter( Position = 1, Mandatory = true )]
        [ValidateNotNullOrEmpty()]
        public Package Package
        {
            get => Entity.NewEntity( action.Package ) as Package;
            // GetData unwraps the wrapper, so the action stores the API package. The getter wraps
            // it again through Entity.NewEntity.
            set => action.Package = value.GetData();

        }

        [Parameter()]
        public bool Enabled
        {
            get => action.Enabled;
            set => action.Enabled = value;
        }

        [Parameter()]
        public bool IgnoreErrors
        {
            get => action.IgnoreErrors;
            set => action.IgnoreErrors = value;
        }

        [Parameter()]
        public ActionSetType ActionSet
        {
            get => action.ActionSet;
            set => action.ActionSet = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            // The same action object is sent for each piped deployment, so every deployment gets
            // an action with identical settings.
            if( ShouldProcess( Deployment.Name ) )
                WriteObject( Deployment.GetData().Actions.Create(action) );
        }
    }
}
