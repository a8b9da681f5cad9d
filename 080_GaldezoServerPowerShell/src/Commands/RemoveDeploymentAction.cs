/*
 * Removes deployment actions by calling Delete on each action's API data, after confirming each
 * action first.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.Remove, "GaldezoDeploymentAction", SupportsShouldProcess = true )]
    public class RemoveDeploymentAction : BaseCmdlet
    {
        #region PowerShell Properties
        Galdezo.Server.PowerShell.Types.DeploymentAction[] actions;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true )]
        [ValidateNotNullOrEmpty()]
        public Galdezo.Server.PowerShell.Types.DeploymentAction[] Action
        {
            get => actions;
            set => actions = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            // The prompt shows the action's package name. When the action has no package, or its
            // package has no name, the prompt shows the action ID as a string instead.
            foreach( var a in Action )
                if( ShouldProcess( a.Package?.Name ?? a.ID.ToString() ) )
                    a.GetData().Delete();
        }
    }
}
