/*
 * Grants an identity a privilege on a team and writes the created team permission to the pipeline.
 * Teams may be piped in, so ProcessRecord runs once per team and creates the same identity and
 * privilege under each team's own permission collection.
 */
using Galdezo.API.Server.V3;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using TeamPermission = Galdezo.API.Server.V3.TeamPermission;
using Team = Galdezo.Server.PowerShell.Types.Team;
using Identity = Galdezo.Server.PowerShell.Types.Identity;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoTeamPermission", SupportsShouldProcess = true), OutputType("TeamPermission")]
    public class NewTeamPermission : BaseCmdlet
    {
        /// <summary>
        /// Privilege starts as User and stays that way unless -Privilege is bound.
        /// </summary>
        private readonly TeamPermission internalObject = new TeamPermission
        {
            Privilege = TeamPrivilege.User
        };
        
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNull]
        public Team Team { get; set; }

        /// <summary>
        /// The identity is converted to its API form on binding. ValidateNotNullOrEmpty rejects a
        /// null argument before the setter runs.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true), ValidateNotNullOrEmpty]
        public Identity Identity { get { return (Identity.NewEntity(internalObject.Identity) as Identity); } set { internalObject.Identity = value.GetIdentity(); } }

        [Parameter]
        public TeamPrivilege Privilege { get { return internalObject.Privilege; } set { internalObject.Privilege = value; } }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(Team.Name)) WriteObject(Team.GetData().Permissions.Create(internalObject));
        }
    }
}
