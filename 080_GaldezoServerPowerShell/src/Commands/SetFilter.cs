/*
 * Patches one or more filters with a new operator, value, context or settings, sending only the
 * fields the caller named. Each setter writes into the shared _Filter payload and adds the
 * matching field name to _DirtyFields. ProcessRecord resolves each piped filter's server object
 * with GetFilter and calls Patch on it with that payload and set, then writes the result.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Filter = Galdezo.Server.PowerShell.Types.Filter;
using Entity = Galdezo.Server.PowerShell.Types.Entity;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoFilter", SupportsShouldProcess = true)]
    [OutputType("Action")]
    public class SetFilter : BaseCmdlet
    {
        private readonly HashSet<string> _DirtyFields = new HashSet<string>();
        /// <summary>
        /// One payload is reused for every piped filter, so all of them receive the same values.
        /// </summary>
        private readonly API.Server.V3.Filter _Filter = new API.Server.V3.Filter();

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public Filter[] Filter { get; set; }
        [Parameter]
        public FilterOperator Operator
        {
            get { return this._Filter.Operator; }
            set
            {
                this._Filter.Operator = value;
                _DirtyFields.Add("operator");
            }
        }

        [Parameter]
        public string Value
        {
            get { return this._Filter.Value; }
            set
            {
                this._Filter.Value = value;
                _DirtyFields.Add("value");
            }
        }

        [Parameter]
        public FilterContext Context
        {
            get { return this._Filter.Context; }
            set
            {
                this._Filter.Context = value;
                _DirtyFields.Add("context");
            }
        }

        [Parameter]
        public Hashtable Settings
        {
            // Converts the stored dictionary back to a Hashtable on every read, so changes to the
            // returned table do not reach the payload.
            get { return Entity.ToHashtable(this._Filter.Settings); }
            set
            {
                // The Hashtable is converted into the dictionary form once, when the parameter is
                // bound, and that dictionary is what Patch later receives.
                this._Filter.Settings = Entity.ToDictionary(value);
                _DirtyFields.Add("settings");
            }
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var filter in Filter)
            {
                // The ID is the confirmation target; a declined filter is not patched and produces
                // no output.
                if (ShouldProcess(filter.ID.ToString()))
                {
                    WriteObject(filter.GetFilter().Patch(_Filter, _DirtyFields));
                }
            }
        }
    }
}
