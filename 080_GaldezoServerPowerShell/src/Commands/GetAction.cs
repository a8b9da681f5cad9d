/*
 * Implements Get-GaldezoAction, which reads the actions inside a piped action set and writes them
 * to the pipeline. ProcessRecord merges the ID and Reference inputs into one set of GUIDs, then
 * picks a single lookup. That lookup is a direct Get for one ID, a filtered scan of the full list
 * for several IDs or for types, a server-side filtered List for Search or Name, or the whole list
 * when no selector is bound.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Internal;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Action = Galdezo.API.Server.V3.Action;
using ActionSet = Galdezo.Server.PowerShell.Types.ActionSet;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;

namespace Galdezo.Server.PowerShell.Commands {

    [Cmdlet(VerbsCommon.Get, "GaldezoAction", DefaultParameterSetName = "None")] [OutputType(new string[] { "Action" })]
    public class GetAction : BaseCmdlet
    {
        // ActionSet names no parameter set, so it belongs to all of them and is required even in
        // the default "None" set; that set binds nothing else, so every action is listed.
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)] [ValidateNotNull] public ActionSet ActionSet { get => _actionSet; set => _actionSet = value; } private ActionSet _actionSet;
        // Type starts as an empty array so that ProcessRecord can test Type.Length when another
        // parameter set is bound; the other selectors stay null in that case.
        [Parameter(Position = 1, ParameterSetName = "Type", Mandatory = true)] [ValidateNotNullOrEmpty] public string[] Type { get => _type; set => _type = value; } private string[] _type = new string[0];
        [Parameter(Position = 1, ParameterSetName = "ID", Mandatory = true)] [ValidateNotNullOrEmpty] public Guid[] ID { get => _id; set => _id = value; } private Guid[] _id;
        [Parameter(Position = 1, ParameterSetName = "Reference", Mandatory = true)] [ValidateNotNullOrEmpty] public EntityRef[] EntityRef { get => _entityRef; set => _entityRef = value; } private EntityRef[] _entityRef;
        [Parameter(Position = 1, ParameterSetName = "Search", Mandatory = true)] [ValidateNotNullOrEmpty] public string Search { get => _search; set => _search = value; } private string _search;
        [Parameter(Position = 1, ParameterSetName = "Name", Mandatory = true)] [ValidateNotNullOrEmpty] public string Name { get => _name; set => _name = value; } private string _name;

        protected override void ProcessRecord(GaldezoContext context) {
            // The set drops duplicate IDs, so -ID g1,g1 counts as one ID and takes the single Get
            // path.
            HashSet<Guid> ids = new HashSet<Guid>();
            if (ID != null) foreach (Guid id in ID) ids.Add(id);
            // References to entities of any type other than Action are skipped.
            if (EntityRef != null) foreach (EntityRef cr in EntityRef) if (cr.Type == EntityType.Action) ids.Add(cr.ID);
            List<dynamic> wl = new List<dynamic>(ids.Count);
            Galdezo.API.Server.V3.ActionSet a = ActionSet.GetData();
            // The branch order sets precedence: IDs, then Type, Search and Name. Search is passed
            // unchanged under a StringTable key. Name is lowercased, run through WildcardToRegex
            // and wrapped in ^ and $, so the pattern must match the whole value; for example, Web*
            // becomes the regex for web* anchored at both ends.
            if (ids.Count == 1) wl.Add(a.Actions.Get(ids.First()));
            else if (ids.Count > 1) { foreach (Action x in a.Actions.List()) if (ids.Contains(x.ID)) wl.Add(x); }
            else if (Type.Length > 0) {
                // Each action's Type is matched exactly against these names, using HashSet's
                // default ordinal, case-sensitive comparison.
                HashSet<string> ft = new HashSet<string>(Type);
                foreach (Action x in a.Actions.List()) if (ft.Contains(x.Type)) wl.Add(x);
            } else if (Search != null) wl.AddRange(a.Actions.List(new Dictionary<string, object> { [StringTable.Get("", 62704)] = Search }));
            else if (Name != null) wl.AddRange(a.Actions.List(new Dictionary<string, object> { [StringTable.Get("", 57517)] = $"^{WildcardToRegex(Name.ToLower())}$" }));
            else wl.AddRange(a.Actions.List());
            // Passing true makes PowerShell enumerate the list, so each action goes out as its own
            // pipeline object.
            WriteObject(wl, true);
        }
    } 
} 
