/*
 * Implements the Get-GaldezoTeam cmdlet, which returns teams from context.Root.Teams chosen by
 * GUID, entity reference, search text or name pattern, or all teams otherwise. ProcessRecord fills
 * _ids from piped GUIDs or Team references. Postprocess, which depends on that set being complete,
 * chooses a direct Get, a filtered listing or a server-side query and writes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Team = Galdezo.API.Server.V3.Team;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoTeam", DefaultParameterSetName = "None")]
    [OutputType("Team")]
    public class GetTeam : BaseCmdlet
    {
        [Parameter(Position = 0, ParameterSetName = "ID", Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public Guid[] ID { get; set; } = null;

        [Parameter(Position = 0, ParameterSetName = "Reference", Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public EntityRef[] EntityRef { get; set; } = null;

        [Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Search { get; set; } = null;

        [Parameter(Position = 0, ParameterSetName = "Name", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Name { get; set; } = null;

        /// <summary>
        /// The set removes duplicate GUIDs, so an ID repeated in the input yields one team.
        /// </summary>
        private readonly HashSet<Guid> _ids = new HashSet<Guid>();

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID != null)
            {
                foreach (var id in ID)
                    _ids.Add(id);
            }
            else if (EntityRef != null)
            {
                // Keeps only references that point at a Team entity.
                foreach (var reference in EntityRef)
                    if (reference.Type == Galdezo.API.Server.V3.EntityType.Team)
                        _ids.Add(reference.ID);
            }
        }

        protected override void Postprocess(GaldezoContext context)
        {
            var output = new List<object>(_ids.Count);

            switch (_ids.Count)
            {
                case 1:
                    // A single ID is fetched directly instead of listing every team.
                    output.Add(context.Root.Teams.Get(_ids.First()));
                    break;

                default:
                    if (_ids.Count > 1)
                    {
                        // Several IDs trigger one full listing filtered locally. Unknown IDs
                        // simply produce no output.
                        foreach (var team in context.Root.Teams.List())
                        {
                            if (_ids.Contains(team.ID))
                                output.Add(team);
                        }
                    }
                    else if (Search != null)
                    {
                        output.AddRange(context.Root.Teams.List(new Dictionary<string, object>()
                        {
                            { "q", Search },
                        }));
                    }
                    else if (Name != null)
                    {
                        // The lowercased name goes through WildcardToRegex inside ^ and $, so it
                        // must match a full team name.
                        output.AddRange(context.Root.Teams.List(new Dictionary<string, object>()
                        {
                            { "name", @"^" + WildcardToRegex(Name.ToLower()) + @"$" },
                        }));
                    }
                    else
                    {
                        output.AddRange(context.Root.Teams.List());
                    }
                    break;
            }

            // Enumerates the collected teams, so the pipeline receives them one at a time.
            WriteObject(output, true);
        }
    }
}
