/*
 * Implements the Get-GaldezoServer cmdlet, which returns servers from context.Root.Servers chosen
 * by GUID, entity reference, search text or name pattern, or every server when none is given.
 * ProcessRecord accumulates requested GUIDs in _ids across pipeline records. Postprocess then uses
 * the size of that set to choose a lookup strategy and writes the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Server = Galdezo.API.Server.V3.Server;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoServer", DefaultParameterSetName = "None")]
    [OutputType("Server")]
    public class GetServer : BaseCmdlet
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
        /// Deduplicates IDs across records. The count decides the strategy: one ID means a direct
        /// Get, more than one means a filtered listing.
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
                // Only references whose Type is Server contribute an ID.
                foreach (var reference in EntityRef)
                    if (reference.Type == Galdezo.API.Server.V3.EntityType.Server)
                        _ids.Add(reference.ID);
            }
        }

        protected override void Postprocess(GaldezoContext context)
        {
            var output = new List<object>(_ids.Count);

            switch (_ids.Count)
            {
                case 1:
                    output.Add(context.Root.Servers.Get(_ids.First()));
                    break;

                // This branch also handles zero IDs, and the Search, Name and list-all branches
                // are reached only that way.
                default:
                    if (_ids.Count > 1)
                    {
                        // Lists all servers once and keeps those whose ID was requested, so output
                        // is in List order rather than input order.
                        foreach (var server in context.Root.Servers.List())
                        {
                            if (_ids.Contains(server.ID))
                                output.Add(server);
                        }
                    }
                    else if (Search != null)
                    {
                        // The raw search text is sent as the q filter.
                        output.AddRange(context.Root.Servers.List(new Dictionary<string, object>()
                        {
                            { "q", Search },
                        }));
                    }
                    else if (Name != null)
                    {
                        // Example: Name "Web*" is lowercased to "web*", converted by
                        // WildcardToRegex and wrapped in ^…$, so only whole-name matches are
                        // returned.
                        output.AddRange(context.Root.Servers.List(new Dictionary<string, object>()
                        {
                            { "name", @"^" + WildcardToRegex(Name.ToLower()) + @"$" },
                        }));
                    }
                    else
                    {
                        output.AddRange(context.Root.Servers.List());
                    }
                    break;
            }

            // Emits each server as a separate pipeline object rather than one list.
            WriteObject(output, true);
        }
    }
}
