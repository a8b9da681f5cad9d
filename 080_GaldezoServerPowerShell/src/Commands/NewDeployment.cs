/*
 * Creates a deployment on the server. Name, Description and Enabled are bound straight into one
 * API deployment object, and ProcessRecord passes that object to the Deployments collection and
 * writes the created result.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Deployment = Galdezo.Server.PowerShell.Types.Deployment;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.New, "GaldezoDeployment", SupportsShouldProcess = true )]
    [OutputType( new[] { "Deployment" } )]
    public class NewDeployment : BaseCmdlet
    {
        // Enabled starts as true, so the deployment is created enabled unless -Enabled $false is
        // given.
        private readonly global::Galdezo.API.Server.V3.Deployment deployment = new global::Galdezo.API.Server.V3.Deployment()
            { Enabled = true };

        #region PowerShell Properties
        [Parameter( Position = 0, Mandatory = true )]
        [ValidateNotNullOrEmpty()]
        public string Name
        {
            get => deployment.Name;
            set => deployment.Name = value;
        }

        [Parameter()]
        public string Description
        {
            get => deployment.Description;
            set => deployment.Description = value;
        }

        [Parameter()]
        public bool Enabled
        {
            get => deployment.Enabled;
            set => deployment.Enabled = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {           
            // The confirmation prompt names the deployment, and when the prompt is declined the
            // server is not called.
            if( ShouldProcess( deployment.Name ) )
                WriteObject( context.Root.Deployments.Create(deployment) );
        }
    }
}
