/*
 * Implements Get-GaldezoMailServer over the root mail server collection. ProcessRecord gathers
 * GUIDs from ID and from MailServer-typed references into _ids. Postprocess looks those up if any
 * exist, else applies Search or the Name pattern, else lists all servers, and writes each result
 * separately.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;
using MailServer = Galdezo.API.Server.V3.MailServer;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoMailServer", DefaultParameterSetName = "None")]
    [OutputType(new[] { "MailServer" })]
    public class GetMailServer : BaseCmdlet
    {
        #region Parameters

        [Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public EntityRef[] EntityRef { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true), ValidateNotNullOrEmpty]
        public string Search { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Name", Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get; set; }

        // As a set, it returns a server named both by ID and by reference only once.
        private readonly HashSet<Guid> _ids = new HashSet<Guid>();

        #endregion Parameters

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID != null) 
                foreach(Guid obj in ID)
                    _ids.Add(obj);

            if (EntityRef != null)
                foreach (EntityRef entRef in EntityRef)
                {
                    // References of other types are ignored and add no IDs.
                    if (entRef.Type == EntityType.MailServer)
                        _ids.Add(entRef.ID);
                }
        }

        protected override void Postprocess(GaldezoContext context)
        {
            List<object> outputs = new List<object>(_ids.Count);

            bool hasFilter = Search != null || Name != null;
            bool hasSpecificFilter = _ids.Count > 0;

            var ents = context.Root.MailServers;
            if (hasSpecificFilter)
            {
                // A lone ID is fetched with Get; several are matched against one full listing, in
                // listing order.
                if (_ids.Count == 1)
                {
                    outputs.Add(ents.Get(_ids.First()));
                }
                else
                {
                    foreach (MailServer ent in ents.List())
                    {
                        if (_ids.Contains(ent.ID))
                            outputs.Add(ent);
                    }
                }
            }
            else if (hasFilter)
            {
                // Search and Name belong to different parameter sets, so only one of these
                // branches can apply per call.
                if (Search != null)
                {
                    outputs.AddRange(ents.List(new Dictionary<string, object>
                    {
                        ["Search"] = Search
                    }));
                }
                else
                {
                    // For Name "Mail*" the pattern is built from "mail*" after lowercasing and
                    // wrapped in ^ and $, so it must span the whole name.
                    outputs.AddRange(ents.List(new Dictionary<string, object>
                    {
                        ["NameRegex"] = $"^{WildcardToRegex(Name.ToLower())}$"
                    }));
                }
            }
            else
            {
                // Covers the default "None" set, where no ID, reference, Search or Name is given.
                outputs.AddRange(ents.List());
            }

            WriteObject(outputs, true);
        }
    }
}
