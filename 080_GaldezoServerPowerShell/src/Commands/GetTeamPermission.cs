/*
 * Returns the permissions of one team, optionally narrowed to a set of IDs, and writes them to the
 * pipeline one by one. Each piped team is handled on its own in ProcessRecord. Requested IDs are
 * deduplicated first. No IDs lists every permission, one ID fetches that permission directly, and
 * several IDs filter the full list locally.
 */
using System.Management.Automation;
using System.Linq;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Gets teams permissions from Galdezo Server.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoTeamPermission", DefaultParameterSetName = ParameterSet.None)]
    [OutputType(nameof(Types.TeamPermission))]
    public class GetTeamPermission : BaseCmdlet
    {
        /// <summary>
        /// Specifies the parent to obtain team permissions from.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNull]
        public Types.Team Team { get; set; }

        /// <summary>
        /// Specifies the ID of the team to return.
        /// </summary>
        [Parameter(Position = 1, ParameterSetName = ParameterSet.ID, Mandatory = true), ValidateNotNullOrEmpty]
        public string[] ID { get; set; }

        /// <inheritdoc />
        protected override void ProcessRecord(GaldezoContext context)
        {
            // Repeated IDs collapse here, so -ID a,a counts as one ID and takes the single Get
            // path rather than the list filter.
            System.Collections.Generic.HashSet<string> onlyIDs = new System.Collections.Generic.HashSet<string>();
            if (ID != null)
            {
                foreach (string id in ID)
                    onlyIDs.Add(id);
            }
            System.Collections.Generic.List<object> result = new System.Collections.Generic.List<object>(onlyIDs.Count);
            API.Server.V3.Team team = Team.GetData();
            // The branch is chosen by the number of distinct IDs: 0 lists all, 1 calls Get, and
            // more than 1 filters List.
            if (onlyIDs.Count == 0)
                result.AddRange(team.Permissions.List());
            else if (onlyIDs.Count == 1)
                result.Add(team.Permissions.Get(onlyIDs.First()));
            else if(onlyIDs.Count > 1)
            {
                // Several IDs are matched against one full listing instead of one request per ID.
                // Requested IDs that match no permission are skipped without output.
                foreach (API.Server.V3.TeamPermission item in team.Permissions.List())
                {
                    if (onlyIDs.Contains(item.ID))
                        result.Add(item);
                }
            }
            // Passing true unrolls the list, so each permission is a separate pipeline object and
            // an empty result writes nothing.
            WriteObject(result, true);
        }
    }
}
