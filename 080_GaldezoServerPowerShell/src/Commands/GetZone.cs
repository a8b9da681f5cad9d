/*
 * Fetches zones from the system zone collection, selected by GUID, entity reference, the primary
 * switch, a search pattern or an exact wildcard name. ProcessRecord runs per pipeline input and
 * only accumulates zone GUIDs in the onlyIDs field. Postprocess then issues one query for
 * everything collected and writes the zones. Collected IDs take precedence over the other filters,
 * and with none given all zones are listed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Gets zones from Galdezo Server.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoZone", DefaultParameterSetName = ParameterSet.None)]
    [OutputType(nameof(API.Server.V3.Zone))]
    public class GetZone : BaseCmdlet
    {
        /// <summary>
        /// Specifies thw IDs of the zones to return.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.ID, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public System.Guid[] ID { get; set; }

        /// <summary>
        /// Specifies the reference to filter on.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.Reference, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.EntityRef[] EntityRef { get; set; }

        /// <summary>
        /// Specifies the wildcard search string on the name.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.Search, Mandatory = true), ValidateNotNullOrEmpty]
        public string Search { get; set; }

        /// <summary>
        /// Specifies the name of the zone to return.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.Name, Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get; set; }

        /// <summary>
        /// Specifies that the primary zone must be returned.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.Primary, Mandatory = true)]
        public SwitchParameter Primary { get; set; }

        /// <inheritdoc />
        protected override void ProcessRecord(GaldezoContext context)
        {
            // GUIDs from every piped record accumulate, and the lookup waits until Postprocess.
            if (ID != null)
            {
                foreach (System.Guid id in ID)
                    onlyIDs.Add(id);
            }
            if (EntityRef != null)
            {
                foreach (Types.EntityRef entityRef in EntityRef)
                {
                    // Only Zone references contribute. A list of other entity types leaves the set
                    // empty, and since no other filter is set in that parameter set, Postprocess
                    // then returns all zones.
                    if (entityRef.Type == API.Server.V3.EntityType.Zone)
                        onlyIDs.Add(entityRef.ID);
                }
            }
        }

        /// <inheritdoc />
        protected override void Postprocess(GaldezoContext context)
        {
            List<object> result = new List<object>(onlyIDs.Count);
            // Checks run in order: the ID set, then Primary (a Name filter of "primary"), then
            // Search as given, then Name. Name is lowercased, run through WildcardToRegex and
            // anchored with ^ and $, so the whole zone name must match.
            if (onlyIDs.Count == 1)
                result.Add(context.System.Zones.Get(onlyIDs.First()));
            else if (onlyIDs.Count > 1)
            {
                // Several GUIDs are matched against one full listing rather than one Get each.
                // GUIDs that match no zone are skipped.
                foreach (API.Server.V3.Zone item in context.System.Zones.List())
                {
                    if (onlyIDs.Contains(item.ID))
                        result.Add(item);
                }
            }
            else if (Primary)
                result.AddRange(context.System.Zones.List(new Dictionary<string, dynamic>() { { "Name", "primary" } }));
            else if (Search != null)
                result.AddRange(context.System.Zones.List(new Dictionary<string, dynamic>() { { "Name", Search } }));
            else if (Name != null)
                result.AddRange(context.System.Zones.List(new Dictionary<string, dynamic>() { { "Name", (@"^" + WildcardToRegex(Name.ToLower()) + @"$") } }));
            else
                result.AddRange(context.System.Zones.List());
            // Passing true unrolls the list, so each zone is its own pipeline object and an empty
            // result writes nothing.
            WriteObject(result, true);
        }

        /// <summary>
        /// Keyed by Guid, so a zone given both by -ID and by reference is counted once and can take
        /// the single Get path.
        /// </summary>
        readonly HashSet<System.Guid> onlyIDs = new HashSet<System.Guid>();
    }
}
