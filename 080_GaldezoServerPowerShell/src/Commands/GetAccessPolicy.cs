/*
 * Looks up access policies by ID, by entity reference, by policy type, by search text or by name
 * pattern, or lists them all when none of these is given. Piped IDs and references are gathered
 * across ProcessRecord calls into one set. Postprocess chooses among a single Get for one ID, one
 * locally filtered List for several IDs, and otherwise a List filtered by type or by search or
 * name query options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using AccessPolicy = Galdezo.Server.PowerShell.Types.AccessPolicy;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoAccessPolicy",DefaultParameterSetName = "None")]
    [OutputType(typeof(AccessPolicy))]
    public class GetAccessPolicy: BaseCmdlet
    {
        [Parameter(Position=0,ParameterSetName = "ID",ValueFromPipeline=true,Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }
        [Parameter(Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public  EntityRef[] Reference { get; set; }
        [Parameter(Position = 0, ParameterSetName ="Type",Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public AccessPolicyType[] Type { get; set; } = new AccessPolicyType[0];
        [Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Search { get; set; }
        [Parameter(Position = 0, ParameterSetName = "Name", Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }
        /// <summary>
        /// The set lives for the whole invocation, so IDs from many pipeline records accumulate
        /// here and duplicates collapse into one lookup.
        /// </summary>
        private readonly HashSet<Guid> entIds = new HashSet<Guid>();
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID != null)
            {
                foreach (var id in ID)
                {
                    entIds.Add(id);
                }
            }
            if (Reference != null)
            {
                foreach (var r in Reference)
                {
                // Only references to policies are kept; references to other entity types are
                // skipped without output or error.
                if (r.Type == EntityType.Policy)
                {
                        entIds.Add(r.ID);
                }
                }
            }
        }

        protected override void Postprocess(GaldezoContext context)
        {
            var res = new List<Object>(entIds.Count);
            // With no IDs the switch falls into default, where the Count > 1 test fails and the
            // type, search, name and list-all branches are tried in that order.
            switch (entIds.Count)
            {
                case 1:
                    res.Add(context.Root.AccessPolicies.Get(entIds.First()));
                    break;
                default:
                    if (entIds.Count > 1)
                    {
                        // Several IDs are resolved with one List call filtered locally, so an ID
                        // with no matching policy simply produces nothing.
                        foreach (var e in context.Root.AccessPolicies.List())
                        {
                            if (entIds.Contains(e.ID))
                            {
                                res.Add(e);
                            }
                        }
                        break;
                    }
                    if (Type.Length > 0  )
                    {
                        var types = new HashSet<AccessPolicyType>(Type);
                        foreach (var e in context.Root.AccessPolicies.List())
                        {
                            if (types.Contains(e.Type))
                            {
                                res.Add(e);
                            }
                        }
                        break;
                    }
                    if (Search != null)
                    {
                        res.AddRange(context.Root.AccessPolicies.List(new Dictionary<string, object> {
                        { "search", Search } }));
                    }
                    else if (Name != null)
                    {
                        // The name is lowercased, turned into a regex by WildcardToRegex and
                        // anchored with ^ and $, so the pattern must match the whole name rather
                        // than any part of it.
                        res.AddRange(context.Root.AccessPolicies.List(new Dictionary<string, object> {
                        { "name", "^" + WildcardToRegex(Name.ToLower()) + "$" } }));
                    }
                    else
                    {
                        res.AddRange(context.Root.AccessPolicies.List());
                    }
                    break;
            }
            // The true flag enumerates the list, so each policy becomes a separate pipeline
            // object.
            WriteObject(res, true);
        }
    }
}
