/*
 * Writes filters from a piped filter set, selected by GUID, by filter entity reference or by
 * filter type. GUIDs and references merge into one ID set, and IDs win over types. A single ID
 * uses a direct lookup, several IDs or any types scan the full filter list, and no selection at
 * all lists every filter.
 */
using Galdezo.Server.PowerShell.Types;
using System;
using System.Linq;
using System.Collections.Generic;

using PS = System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [PS::Cmdlet(PS::VerbsCommon.Get, nounName: "GaldezoFilter", DefaultParameterSetName = "None")]
    [PS::OutputType("Filter")]
    public class GetFilter : BaseCmdlet
    {
        [PS::Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNull]
        public FilterSet FilterSet { get; set; }

        [PS::Parameter(Position = 1, ParameterSetName = "Type", Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public String[] Type { get; set; } = new String[0];

        [PS::Parameter(Position = 1, ParameterSetName = "ID", Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        [PS::Parameter(Position = 1, ParameterSetName = "Reference", Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public EntityRef[] EntityRef { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            var ids = new HashSet<Guid>();
            if (ID?.Length > 0)
            {
                foreach (var guid in ID)
                {
                    ids.Add(guid);
                }
            }

            if (EntityRef?.Length > 0)
            {
                foreach (var er in EntityRef)
                {
                    // References of any other entity type are skipped; if every reference is
                    // skipped, the ID set stays empty, and with no types given every filter is
                    // listed.
                    if (er.Type == Galdezo.API.Server.V3.EntityType.Filter)
                    {
                        ids.Add(er.ID);
                    }
                }
            }

            var result = new List<Object>(ids.Count);

            var filterset = FilterSet.GetFilterSet();

            // Both conditions must hold for the full listing, because the Type branch below is
            // reached only after the ID checks fail.
            if (ids.Count == 0 && Type.Length == 0)
            {
                result.AddRange(filterset.Filters.List());
            }
            else if (ids.Count == 1)
            {
                result.Add(filterset.Filters.Get(ids.First()));
            }
            else if (ids.Count > 1)
            {
                foreach (var filter in filterset.Filters.List())
                {
                    if (ids.Contains(filter.ID))
                    {
                        result.Add(filter);
                    }
                }
            }
            else if (Type.Length > 0)
            {
                // Type names match exactly under the default case-sensitive string comparer, and
                // listing a type twice does not duplicate filters.
                var types = new HashSet<String>(Type);

                foreach (var filter in filterset.Filters.List())
                {
                    if (types.Contains(filter.Type))
                    {
                        result.Add(filter);
                    }
                }
            }

            // True writes each filter to the pipeline as a separate object.
            WriteObject(result, true);
        }
    }
}
