/*
 * Implements the Get-GaldezoScheduledTask cmdlet, which returns scheduled tasks from
 * context.Root.ScheduledTasks chosen by GUID, entity reference, task type, free-text search or
 * name pattern, or all tasks when none of these is given. ProcessRecord only gathers GUIDs into
 * _ids. Postprocess reads that set afterwards, picks one lookup strategy from its size and the
 * bound parameters, and writes the results, so it must run after the last ProcessRecord call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using ScheduledTask = Galdezo.API.Server.V3.ScheduledTask;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoScheduledTask", DefaultParameterSetName = "None")]
    [OutputType("ScheduledTask")]
    public class GetScheduledTask : BaseCmdlet
    {
        [Parameter(Position = 0, ParameterSetName = "ID", Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public Guid[] ID { get; set; } = null;

        [Parameter(Position = 0, ParameterSetName = "Reference", Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public EntityRef[] EntityRef { get; set; } = null;

        [Parameter(Position = 0, ParameterSetName = "Type", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string[] Type { get; set; } = new string[0];

        [Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Search { get; set; } = null;

        [Parameter(Position = 0, ParameterSetName = "Name", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Name { get; set; } = null;

        /// <summary>
        /// Collects task IDs across pipeline records. A GUID supplied twice counts once, and
        /// Postprocess chooses its strategy from this count.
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
                // References to other entity types are skipped, so only scheduled-task IDs reach
                // the set.
                foreach (var reference in EntityRef)
                    if (reference.Type == Galdezo.API.Server.V3.EntityType.ScheduledTask)
                        _ids.Add(reference.ID);
            }
        }

        protected override void Postprocess(GaldezoContext context)
        {
            var output = new List<object>(_ids.Count);

            switch (_ids.Count)
            {
                // Example: piping the same GUID twice leaves one entry, so this direct Get is used
                // instead of a full listing.
                case 1:
                    output.Add(context.Root.ScheduledTasks.Get(_ids.First()));
                    break;

                default:
                    if (_ids.Count > 1)
                    {
                        // Several IDs are resolved by fetching the whole list once and filtering
                        // it locally. Results follow List order, and IDs that are not in the list
                        // produce nothing.
                        foreach (var scheduledTask in context.Root.ScheduledTasks.List())
                        {
                            if (_ids.Contains(scheduledTask.ID))
                                output.Add(scheduledTask);
                        }
                    }
                    else if (Type.Length > 0)
                    {
                        var types = new HashSet<string>(Type);
                        foreach (var scheduledTask in context.Root.ScheduledTasks.List())
                        {
                            // Matches each task's Type string exactly, using the default
                            // case-sensitive string comparer.
                            if (types.Contains(scheduledTask.Type))
                                output.Add(scheduledTask);
                        }
                    }
                    else if (Search != null)
                    {
                        output.AddRange(context.Root.ScheduledTasks.List(new Dictionary<string, object>()
                        {
                            { "q", Search },
                        }));
                    }
                    else if (Name != null)
                    {
                        // Lowercases the name, converts it with WildcardToRegex and anchors it
                        // with ^ and $, so the pattern must match the whole name rather than part
                        // of it.
                        output.AddRange(context.Root.ScheduledTasks.List(new Dictionary<string, object>()
                        {
                            { "name", @"^" + WildcardToRegex(Name.ToLower()) + @"$" },
                        }));
                    }
                    else
                    {
                        output.AddRange(context.Root.ScheduledTasks.List());
                    }
                    break;
            }

            // Passing true enumerates the list, so each task goes down the pipeline as a separate
            // object.
            WriteObject(output, true);
        }
    }
}
