/*
 * Implements Get-GaldezoGroup, which looks up groups either in a chosen identity source or in
 * context.Root.Groups. ProcessRecord only gathers group IDs from ID and from Group-typed identity
 * references into a field that outlives each record. Postprocess then runs the single query on
 * everything collected. It uses Get for one ID, a scan of the full list for several IDs, a server
 * filter for Search or Name, or the full list.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Internal;
using Galdezo.Server.PowerShell.Types;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using IdentityRef = Galdezo.Server.PowerShell.Types.IdentityRef;
using IdentitySource = Galdezo.Server.PowerShell.Types.IdentitySource;
using Group = Galdezo.API.Server.V3.Group;

namespace Galdezo.Server.PowerShell.Commands {

    [Cmdlet(VerbsCommon.Get, "GaldezoGroup", DefaultParameterSetName = "None")] [OutputType(new string[] { "Group" })]
    public class GetGroup : BaseCmdlet
    {
        [Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true)] [ValidateNotNullOrEmpty] public string[] ID { get => _id; set => _id = value; } private string[] _id;
        [Parameter(Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true, Mandatory = true)] [ValidateNotNullOrEmpty] public IdentityRef[] IdentityRef { get => _identityRef; set => _identityRef = value; } private IdentityRef[] _identityRef;
        // Search and Name take no pipeline input, so they are bound once for the whole call.
        [Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true)] [ValidateNotNullOrEmpty] public string Search { get => _search; set => _search = value; } private string _search;
        [Parameter(Position = 0, ParameterSetName = "Name", Mandatory = true)] [ValidateNotNullOrEmpty] public string Name { get => _name; set => _name = value; } private string _name;
        // Source is optional and in every parameter set; when it is left out, the root group
        // collection is used.
        [Parameter(Position = 1)] public IdentitySource Source { get => _source; set => _source = value; } private IdentitySource _source;

        // The set is a field so that IDs piped across many records add up and are queried once.
        private readonly HashSet<string> ids = new HashSet<string>();

        // Group IDs are strings; references of any type other than Group are ignored.
        protected override void ProcessRecord(GaldezoContext context) {
            if (ID != null) foreach (string id in ID) ids.Add(id);
            if (IdentityRef != null) foreach (IdentityRef cr in IdentityRef) if (cr.Type == IdentityType.Group) ids.Add(cr.ID);
        }

        // Postprocess reads the ids gathered by the earlier ProcessRecord calls, so records must
        // all be processed before it runs.
        protected override void Postprocess(GaldezoContext context) {
            List<dynamic> wl = new List<dynamic>(ids.Count);
            // If Source is null, or yields no identity source or no Groups, the lookup falls back
            // to context.Root.Groups.
            Groups groups = Source?.GetIdentitySource()?.Groups ?? context.Root.Groups;
            // IDs take precedence, then Search, then Name. Name is lowercased, turned into a regex
            // by WildcardToRegex and anchored with ^ and $, so it has to match the whole name.
            if (ids.Count == 1) wl.Add(groups.Get(ids.First()));
            else if (ids.Count > 1) { foreach (Group x in groups.List()) if (ids.Contains(x.ID)) wl.Add(x); }
            else if (Search != null) wl.AddRange(groups.List(new Dictionary<string, object> { [StringTable.Get("", 62984)] = Search }));
            else if (Name != null) wl.AddRange(groups.List(new Dictionary<string, object> { [StringTable.Get("", 63647)] = $"^{WildcardToRegex(Name.ToLower())}$" }));
            else wl.AddRange(groups.List());
            // The list is enumerated, so each group becomes its own pipeline object.
            WriteObject(wl, true);
        }
    }   
} 
