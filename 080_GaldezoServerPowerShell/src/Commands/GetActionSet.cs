/*
 * Implements Get-GaldezoActionSet, which lists the action sets of a piped package snapshot.
 * ProcessRecord gathers GUIDs from ID and from ActionSet-typed references into a set, then chooses
 * one query. One ID is fetched with Get, several IDs or a set of ActionSetType values filter the
 * full list locally, and Search or Name is handed to the server's List as a filter dictionary.
 * With no selector, every action set in the snapshot is written.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Internal;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using ActionSet = Galdezo.API.Server.V3.ActionSet;
using PackageSnapshot = Galdezo.Server.PowerShell.Types.PackageSnapshot;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;

namespace Galdezo.Server.PowerShell.Commands {

    [Cmdlet(VerbsCommon.Get, "GaldezoActionSet", DefaultParameterSetName = "None")] [OutputType(new string[] { "ActionSet" })]
    public class GetActionSet : BaseCmdlet
    {
        // Snapshot belongs to all parameter sets, so the default "None" set, which binds only
        // Snapshot, lists every action set.
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)] [ValidateNotNull] public PackageSnapshot Snapshot { get => _snapshot; set => _snapshot = value; } private PackageSnapshot _snapshot;
        // The empty default keeps Type.Length readable when the ID, Reference, Search or Name set
        // is bound.
        [Parameter(Position = 1, ParameterSetName = "Type", Mandatory = true)] [ValidateNotNullOrEmpty] public ActionSetType[] Type { get => _type; set => _type = value; } private ActionSetType[] _type = new ActionSetType[0];
        [Parameter(Position = 1, ParameterSetName = "ID", Mandatory = true)] [ValidateNotNullOrEmpty] public Guid[] ID { get => _id; set => _id = value; } private Guid[] _id;
        [Parameter(Position = 1, ParameterSetName = "Reference", Mandatory = true)] [ValidateNotNullOrEmpty] public EntityRef[] EntityRef { get => _entityRef; set => _entityRef = value; } private EntityRef[] _entityRef;
        [Parameter(Position = 1, ParameterSetName = "Search", Mandatory = true)] [ValidateNotNullOrEmpty] public string Search { get => _search; set => _search = value; } private string _search;
        [Parameter(Position = 1, ParameterSetName = "Name", Mandatory = true)] [ValidateNotNullOrEmpty] public string Name { get => _name; set => _name = value; } private string _name;

        protected override void ProcessRecord(GaldezoContext context) {
            // Duplicate GUIDs from ID and EntityRef collapse here, which decides whether the
            // single Get or the multi-ID scan runs.
            HashSet<Guid> ids = new HashSet<Guid>();
            if (ID != null) foreach (Guid id in ID) ids.Add(id);
            // Only references whose type is ActionSet count; the rest are ignored.
            if (EntityRef != null) foreach (EntityRef cr in EntityRef) if (cr.Type == EntityType.ActionSet) ids.Add(cr.ID);
            List<dynamic> wl = new List<dynamic>(ids.Count);
            Galdezo.API.Server.V3.PackageSnapshot s = Snapshot.GetData();
            // IDs win over Type, Type over Search, and Search over Name. The Name value is
            // lowercased, converted by WildcardToRegex and anchored with ^ and $ so it must match
            // a whole name.
            if (ids.Count == 1) wl.Add(s.ActionSets.Get(ids.First()));
            else if (ids.Count > 1) { foreach (ActionSet x in s.ActionSets.List()) if (ids.Contains(x.ID)) wl.Add(x); }
            else if (Type.Length > 0) {
                // The enum values go into a set so that each listed action set is checked with one
                // lookup.
                HashSet<ActionSetType> ft = new HashSet<ActionSetType>(Type);
                foreach (ActionSet x in s.ActionSets.List()) if (ft.Contains(x.Type)) wl.Add(x);
            } else if (Search != null) wl.AddRange(s.ActionSets.List(new Dictionary<string, object> { [StringTable.Get("", 57453)] = Search }));
            else if (Name != null) wl.AddRange(s.ActionSets.List(new Dictionary<string, object> { [StringTable.Get("", 62350)] = $"^{WildcardToRegex(Name.ToLower())}$" }));
            else wl.AddRange(s.ActionSets.List());
            // With enumeration turned on, the list's items are written one by one, not as a single
            // list object.
            WriteObject(wl, true);
        }
    }   
} 
