/*
 * Defines a cmdlet that adds one filter to each filter set it receives. Type, Operator, Value,
 * Context and Settings fill a single template filter that is reused for every set. For each set
 * that passes ShouldProcess, the cmdlet gets the set's API object through GetFilterSet(). It then
 * creates the template filter in that object's Filters collection and writes the created filter
 * out.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet("New", "GaldezoFilter", SupportsShouldProcess = true)]
    [OutputType("Filter")]
    public class NewFilter : BaseCmdlet
    {
        /// <summary>
        /// Shared template filter: each Create call receives this same object.
        /// </summary>
        private readonly API.Server.V3.Filter filter = new API.Server.V3.Filter();

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.FilterSet[] FilterSet { get; set; }

        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Type
        {
            get => filter.Type;

            set => filter.Type = value;
        }

        [Parameter]
        public FilterOperator Operator
        {
            get => filter.Operator;

            set => filter.Operator = value;
        }

        [Parameter]
        public string Value
        {
            get => filter.Value;

            set => filter.Value = value;
        }

        [Parameter]
        public FilterContext Context
        {
            get => filter.Context;

            set => filter.Context = value;
        }

        [Parameter]
        public System.Collections.Hashtable Settings
        {
            get => Types.Entity.ToHashtable(filter.Settings);

            // The Hashtable is converted into the API dictionary form when set and converted back
            // on each read, so editing a returned Hashtable does not change the filter.
            set => filter.Settings = Types.Entity.ToDictionary(value);
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.FilterSet filterSet in FilterSet)
            {
                // Filter sets are confirmed by their ID, converted to a string, so the -WhatIf and
                // -Confirm messages show IDs rather than names.
                if (ShouldProcess(filterSet.ID.ToString()))
                {
                    WriteObject(filterSet.GetFilterSet().Filters.Create(filter));
                }
            }
        }
    }
}
