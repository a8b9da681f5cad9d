/*
 * Implements Get-GaldezoLicense over the root license collection. GUIDs from ID and from
 * License-typed references accumulate in _ids during ProcessRecord. Postprocess then chooses, in
 * order, those IDs, the Type filter, Search, Name, or the full list, and writes every match to the
 * pipeline.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoLicense", DefaultParameterSetName = "None")]
    [OutputType(new[] { "License" })]
    public class GetLicense : BaseCmdlet
    {
        #region Parameters

        // Empty by default so the Type.Length checks in Postprocess work when another parameter
        // set is bound.
        LicenseType[] _type = new LicenseType[0];

        [Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public EntityRef[] EntityRef { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Type", Mandatory = true), ValidateNotNullOrEmpty]
        public LicenseType[] Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true), ValidateNotNullOrEmpty]
        public string Search { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Name", Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get; set; }

        // Shared between ProcessRecord, which fills it, and Postprocess, which reads it once all
        // input has been added.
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
                    // Only references whose type is License contribute an ID; all others are
                    // dropped.
                    if (entRef.Type == EntityType.License)
                        _ids.Add(entRef.ID);
                }
        }

        protected override void Postprocess(GaldezoContext context)
        {
            List<object> outputs = new List<object>(_ids.Count);

            bool hasFilter = Type.Length != 0 || Search != null || Name != null;
            bool hasSpecificFilter = _ids.Count > 0;

            var ents = context.Root.Licenses;
            if (hasSpecificFilter)
            {
                // With one ID the license is requested directly; with two or more, the whole list
                // is filtered locally.
                if (_ids.Count == 1)
                {
                    outputs.Add(ents.Get(_ids.First()));
                }
                else
                {
                    foreach (Galdezo.API.Server.V3.License ent in ents.List())
                    {
                        if (_ids.Contains(ent.ID))
                            outputs.Add(ent);
                    }
                }
            }
            else if (hasFilter)
            {
                // The requested types go into a set and each listed license is kept when its type
                // is in it, so a type given twice changes nothing.
                if (Type.Length != 0)
                {
                    HashSet<LicenseType> set = new HashSet<LicenseType>(Type);
                    foreach (Galdezo.API.Server.V3.License ent in ents.List())
                    {
                        if (set.Contains(ent.Type))
                            outputs.Add(ent);
                    }
                }
                else if (Search != null)
                {
                    outputs.AddRange(ents.List(new Dictionary<string, object>
                    {
                        ["Search"] = Search
                    }));
                }
                else
                {
                    // Name is lowercased before conversion and anchored, so the pattern must cover
                    // the whole license name.
                    outputs.AddRange(ents.List(new Dictionary<string, object>
                    {
                        ["NameRegex"] = $"^{WildcardToRegex(Name.ToLower())}$"
                    }));
                }
            }
            else
            {
                outputs.AddRange(ents.List());
            }

            // Writes each license as its own pipeline object instead of one list.
            WriteObject(outputs, true);
        }
    }
}
