/*
 * Removes deployment assignments by calling Delete on each assignment's API data, after a
 * confirmation for each item.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.Remove, "GaldezoDeploymentAssignment", SupportsShouldProcess = true )]
    public class RemoveDeploymentAssignment : BaseCmdlet
    {
        #region PowerShell Properties
        Galdezo.Server.PowerShell.Types.DeploymentAssignment[] assignments;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true )]
        [ValidateNotNullOrEmpty()]
        public Galdezo.Server.PowerShell.Types.DeploymentAssignment[] Assignment
        {
            get => assignments;
            set => assignments = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            // The prompt shows the display name of the assigned identity. It falls back to the
            // assignment ID when there is no identity or when its display name is null.
            foreach( var a in Assignment )
                if( ShouldProcess( a.Identity?.DisplayName ?? a.ID ) )
                    a.GetData().Delete();
        }
    }
}
