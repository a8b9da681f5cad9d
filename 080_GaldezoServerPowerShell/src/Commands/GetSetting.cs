/*
 * Implements the Get-GaldezoSetting cmdlet, which returns settings by name from one settings
 * collection. The collection is the root settings unless a Context, Server or Device object is
 * bound. ProcessRecord gathers the requested names, and Postprocess picks the collection and then
 * returns all settings, one setting or a filtered subset depending on how many names were
 * collected.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoSetting", DefaultParameterSetName = "None")]
    [OutputType("Setting")]
    public class GetSetting : BaseCmdlet
    {
        /// <summary>
        /// Optional in every parameter set. In the Context, Server and Device sets it takes
        /// position 1, after the owning object.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "ID")]
        [Parameter(Position = 1, ParameterSetName = "Context")]
        [Parameter(Position = 1, ParameterSetName = "Server")]
        [Parameter(Position = 1, ParameterSetName = "Device")]
        [ValidateNotNullOrEmpty()]
        public string[] ID { get; set; } = null;

        [Parameter(Position = 0, ParameterSetName = "Context", Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public Types.Context Context { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Server", Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public Types.Server Server { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Device", Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public Types.Device Device { get; set; }

        /// <summary>
        /// Names are compared with the default case-sensitive comparer, and duplicates collapse.
        /// </summary>
        private readonly HashSet<string> _names = new HashSet<string>();

        protected override void ProcessRecord(GaldezoContext context)
        {
            if(ID != null)
            {
                foreach(var id in ID)
                    _names.Add(id);
            }
        }

        protected override void Postprocess(GaldezoContext context)
        {
            var output = new List<object>(_names.Count);

            // Starts from the root settings. A bound owner object below replaces them, checked in
            // the order Context, Server, Device.
            Galdezo.API.Server.V3.Settings settings = context.Root.Settings;

            if (Context != null)
                settings = Context.GetData().Settings;
            else if (Server != null)
                settings = Server.GetData().Settings;
            else if (Device != null)
                settings = Device.ReleaseSerializationObject().Settings;

            switch (_names.Count)
            {
                // With no names given, every setting in the chosen collection is returned.
                case 0:
                    output.AddRange(settings.List());
                    break;
                case 1:
                    output.Add(settings.Get(_names.First()));
                    break;
                default:
                    if (_names.Count > 1)
                    {
                        // More than one name is resolved by listing the collection and keeping
                        // settings whose ID is in the set.
                        foreach (var setting in settings.List())
                        {
                            if (_names.Contains(setting.ID))
                                output.Add(setting);
                        }
                    }
                    break;
            }

            // Enumerates the list so that each setting is written separately.
            WriteObject(output, true);
        }
    }
}
