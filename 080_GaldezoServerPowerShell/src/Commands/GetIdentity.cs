/*
 * Implements Get-GaldezoIdentity. ProcessRecord only gathers IDs from ID strings and IdentityRef
 * objects into _ids. Postprocess then takes one branch, with gathered IDs winning over Type,
 * Search and Name, and writes the results. Identities come from the given Source when it resolves,
 * otherwise from the root collection.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using IdentityRef = Galdezo.Server.PowerShell.Types.IdentityRef;
using Identity = Galdezo.API.Server.V3.Identity;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// The default set "None" is named by no parameter, so a call without arguments still binds and
    /// lists every identity.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoIdentity", DefaultParameterSetName = "None")]
    [OutputType(new[] { "Identity" })]
    public class GetIdentity : BaseCmdlet
    {
        #region Parameters

        private IdentityType[] _type = new IdentityType[0];

        [Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public string[] ID { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public IdentityRef[] IdentityRef { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Type", Mandatory = true), ValidateNotNullOrEmpty]
        public IdentityType[] Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true), ValidateNotNullOrEmpty]
        public string Search { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Name", Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get; set; }

        // No parameter set is named, so Source combines with every set.
        [Parameter(Position = 1)]
        public Types.IdentitySource Source { get; set; }

        // Filled across ProcessRecord calls and read in Postprocess; an ID given twice yields one
        // result.
        private readonly HashSet<string> _ids = new HashSet<string>();

        #endregion Parameters

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID != null)
                foreach (string obj in ID)
                    _ids.Add(obj);

            // Each reference adds its ID with no check of its type.
            if (IdentityRef != null)
                foreach (IdentityRef identityRef in IdentityRef)
                    _ids.Add(identityRef.ID);
        }

        protected override void Postprocess(GaldezoContext context)
        {
            List<object> outputs = new List<object>(_ids.Count);

            bool hasFilter = Type.Length != 0 || Search != null || Name != null;
            bool hasSpecificFilter = _ids.Count > 0;

            // A missing Source, or one whose lookup returns null, falls back to the root
            // identities.
            Identities ents = Source?.GetIdentitySource()?.Identities;
            if (ents is null)
                ents = context.Root.Identities;

            if (hasSpecificFilter)
            {
                // One ID is fetched directly; several are matched by scanning the full list, so
                // output follows list order, not input order.
                if (_ids.Count == 1)
                {
                    outputs.Add(ents.Get(_ids.First()));
                }
                else
                {
                    foreach (Identity ent in ents.List())
                    {
                        if (_ids.Contains(ent.ID))
                            outputs.Add(ent);
                    }
                }
            }
            else if (hasFilter)
            {
                // Types are matched here against the full list, while Search and Name below are
                // passed to List in a dictionary.
                if (Type.Length != 0)
                {
                    HashSet<IdentityType> set = new HashSet<IdentityType>(Type);
                    foreach (Identity ent in ents.List())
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
                    // The name is lowercased, converted from a wildcard and anchored with ^ and $,
                    // so "Ad*" must match a whole name, not a part of one.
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

            // Passing true writes each identity as its own pipeline object.
            WriteObject(outputs, true);
        }
    }
}
