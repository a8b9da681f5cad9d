/*
 * Fetches devices from the server root in one query, after gathering IDs across all pipeline
 * input. ProcessRecord only adds GUIDs from the ID parameter and from device identity references
 * to the shared mIDs set. Postprocess then picks one route from that set or from the Search or
 * Name parameters and writes each device separately.
 */
using Galdezo.Server.PowerShell.Types;
using System;
using System.Linq;
using System.Collections.Generic;

using PS = System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [PS::Cmdlet(PS::VerbsCommon.Get, nounName: "GaldezoDevice", DefaultParameterSetName = "None")]
    [PS::OutputType("Device")]
    public class GetDevice : BaseCmdlet
    {
        [PS::Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        [PS::Parameter(Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public IdentityRef[] IdentityRef { get; set; }

        [PS::Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public String Search { get; set; }

        [PS::Parameter(Position = 0, ParameterSetName = "Name", Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public String Name { get; set; }

        /// <summary>
        /// Lives for the whole command run, so IDs from every pipeline record combine into one
        /// lookup, and duplicates collapse.
        /// </summary>
        private readonly HashSet<Guid> mIDs = new HashSet<Guid>();
        
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID?.Length > 0)
            {
                foreach (var id in ID)
                {
                    mIDs.Add(id);
                }
            }

            if (IdentityRef?.Length > 0)
            {
                foreach (var i in IdentityRef)
                {
                    // Only device-type references whose ID starts with a case-insensitive guid
                    // prefix and parses as a GUID are kept; others are dropped without an error.
                    if (i.Type == Galdezo.API.Server.V3.IdentityType.Device && i.ID.StartsWith("guid:", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(i.ID.Substring(6), out var id))
                    {
                        mIDs.Add(id);
                    }
                }
            }
        }

        protected override void Postprocess(GaldezoContext context)
        {
            var result = new List<Object>(mIDs.Count);

            // Collected IDs take priority over Search and Name, which are read only when the set
            // is empty; with no parameters at all, every device is listed.
            if (mIDs.Count == 1)
            {
                result.Add(context.Root.Devices.Get(mIDs.First()));
            }
            else if (mIDs.Count > 1)
            {
                foreach (var device in context.Root.Devices.List())
                {
                    if (mIDs.Contains(device.ID))
                    {
                        result.Add(device);
                    }
                }
            }
            else if (Search != null)
            {
                // Search is passed unchanged under the server's search filter key.
                result.AddRange(context.Root.Devices.List(new Dictionary<String, Object>()
                {
                    ["search"] = Search
                }));
            }
            else if (Name != null)
            {
                // The name is lowercased and converted by WildcardToRegex, then wrapped in ^ and $
                // so the pattern must cover a whole device name, not just part of it.
                result.AddRange(context.Root.Devices.List(new Dictionary<String, Object>()
                {
                    ["name:$regex"] = $@"^{WildcardToRegex(Name.ToLower())}$"
                }));
            }
            else
            {
                result.AddRange(context.Root.Devices.List());
            }

            // True enumerates the list, so each device is written to the pipeline on its own.
            WriteObject(result, true);
        }
    }
}
