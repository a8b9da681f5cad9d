/*
 * Deletes each given deployment by its ID from the root Deployments collection, with one
 * confirmation for each deployment, shown by name.
 */
using System.Management.Automation;
using Deployment = Galdezo.Server.PowerShell.Types.Deployment;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.Remove, "GaldezoDeployment", SupportsShouldProcess = true )]
    public class RemoveDeployment : BaseCmdlet
    {
        #region PowerShell Properties
        private Deployment[] deployments;
        [Parameter(ValueFromPipeline = true, Position = 0, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public Deployment[] Deployment
        {
            get => deployments;
            set => deployments = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context  )
        {
            // Deletion goes through the root collection by ID and not through the deployment
            // object. Apart from the name used in the prompt, only the ID of each piped item is
            // used.
            foreach( var d in Deployment )
                if( ShouldProcess( d.Name ) )
                    context.Root.Deployments.Delete(d.ID);
        }
    }
}
