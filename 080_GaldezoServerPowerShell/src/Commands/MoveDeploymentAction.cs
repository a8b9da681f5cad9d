using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Moves a deployment action to another position.
    /// </summary>
    [Cmdlet(VerbsCommon.Move, "GaldezoDeploymentAction", SupportsShouldProcess = true)]
    public class MoveDeploymentAction : BaseCmdlet
    {
        /// <summary>
        /// Specifies the deployment action to move.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.DeploymentAction[] Action { get; set; } = null;

        /// <summary>
        /// Specifies the position to move the action to.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public int Position { get; set; }

        /// <inheritdoc />
        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.DeploymentAction action in Action)
            {
                if (ShouldProcess(action.Package?.Name ?? action.ID.ToString()))
                    action.GetData().Move(Position);
            }
        }
    }
}
