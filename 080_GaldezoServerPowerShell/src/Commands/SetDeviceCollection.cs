/*
 * Updates one or more device collections on the server, sending only the fields the caller named.
 * Each parameter setter stores its value in a private field and records a lower-case field name in
 * _DirtyFields. ProcessRecord then builds a static or dynamic payload for each piped collection
 * and passes it, with that collection's ID and the dirty-field set, to Patch on
 * context.Root.DeviceCollections, writing each result to the pipeline. Filters and Script belong
 * to separate parameter sets, and both write the single _Script field.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System.Collections.Generic;
using System.Management.Automation;
using DeviceCollection = Galdezo.Server.PowerShell.Types.DeviceCollection;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoDeviceCollection", SupportsShouldProcess = true)]
    [OutputType("DeviceCollection")]
    public class SetDeviceCollection : BaseCmdlet
    {
        /// <summary>
        /// Shared by every piped item, so the same field names apply to each collection; a HashSet
        /// keeps "script" only once even though two setters can add it.
        /// </summary>
        private readonly HashSet<string> _DirtyFields = new HashSet<string>();
        private string _Name;
        private string _Description;
        private Script _Script;

        /// <summary>
        /// Mandatory and pipeline-bound, so this is the list of targets; the other parameters
        /// describe the change applied to all of them.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public DeviceCollection[] DeviceCollection { get; set; }

        [Parameter]
        [ValidateNotNullOrEmpty()]
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                _DirtyFields.Add("name");
            }
        }

        [Parameter]
        public string Description
        {
            get { return _Description; }
            set
            {
                _Description = value;
                _DirtyFields.Add("description");
            }
        }

        [Parameter(ParameterSetName = "Filter")]
        public ContextFilters Filters
        {
            get
            {
                // Yields null unless _Script currently holds a filter-based script.
                return (this._Script as EnvironmentContextScriptFilter)?.Filters;
            }
            set
            {
                // Builds a new script object each time this is bound, replacing whatever _Script
                // held before.
                this._Script = new EnvironmentContextScriptFilter
                {
                    Filters = value
                };
                _DirtyFields.Add("script");
            }
        }

        [Parameter(ParameterSetName = "Script")]
        public string Script
        {
            // Returns an empty string, not null, when _Script is unset or holds a filter-based
            // script.
            get { return (this._Script as EnvironmentContextScriptValue)?.Value ?? ""; }
            set
            {
                this._Script = new EnvironmentContextScriptValue
                {
                    Value = value
                };
                _DirtyFields.Add("script");
            }
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var dc in DeviceCollection)
            {
                if (ShouldProcess(dc.Name))
                {
                    API.Server.V3.DeviceCollection collection = null;
                    // The runtime type of the piped object picks the payload type. A static
                    // payload carries no Script, so _Script is not sent for it. An object of any
                    // other type leaves collection null, and null is what gets passed to Patch.
                    if (dc is Types.DeviceCollectionStatic)
                    {
                        collection = new API.Server.V3.DeviceCollectionStatic
                        {
                            Name = _Name,
                            Description = _Description
                        };
                    }
                    else if (dc is Types.DeviceCollectionDynamic)
                    {
                        collection = new API.Server.V3.DeviceCollectionDynamic
                        {
                            Name = _Name,
                            Description = _Description,
                            Script = _Script
                        };
                    }
                    // The server ID comes from the piped object, while every value comes from the
                    // bound parameters.
                    WriteObject(context.Root.DeviceCollections.Patch(dc.ID, collection, _DirtyFields));
                }
            }
        }
    }
}
