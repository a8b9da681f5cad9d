/*
 * Implements Get-GaldezoAttribute, which writes the attributes attached to a piped entity.
 * Attribute.GetAttributes supplies the entity's attribute collection. ProcessRecord then returns
 * it whole, fetches one attribute by string ID, filters the list by several IDs, or filters it by
 * EntityType. When the entity has no attribute collection, nothing is written.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Internal;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Attribute = Galdezo.Server.PowerShell.Types.Attribute;
using Entity = Galdezo.Server.PowerShell.Types.Entity;

namespace Galdezo.Server.PowerShell.Commands {

    [Cmdlet(VerbsCommon.Get, "GaldezoAttribute", DefaultParameterSetName = "None")] [OutputType(new string[] { "Attribute" })]
    public class GetAttribute : BaseCmdlet
    {
        // Entity is in every parameter set; the "None" set binds nothing else, so all attributes
        // come back.
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)] [ValidateNotNull] public Entity Entity { get => _entity; set => _entity = value; } private Entity _entity;
        [Parameter(Position = 1, ParameterSetName = "Type", Mandatory = true)] [ValidateNotNullOrEmpty] public EntityType[] Type { get => _type; set => _type = value; } private EntityType[] _type = new EntityType[0];
        // Attribute IDs here are strings, not GUIDs, and duplicates are removed by the set below.
        [Parameter(Position = 1, ParameterSetName = "ID", Mandatory = true)] [ValidateNotNullOrEmpty] public string[] ID { get => _id; set => _id = value; } private string[] _id;

        protected override void ProcessRecord(GaldezoContext context) {
            HashSet<string> ids = new HashSet<string>();
            if (ID != null) foreach (string id in ID) ids.Add(id);
            List<dynamic> wl = new List<dynamic>(ids.Count);
            // When the entity has no attribute collection, the method returns before writing
            // anything, so the caller gets no output at all rather than an empty list. After that,
            // no selector means the full list, one ID means a direct Get, several IDs filter the
            // list, and types filter by each attribute's Type.
            EntityAttributes ea = Attribute.GetAttributes(Entity);
            if (ea == null) {
                return;
            } else if (ids.Count == 0 && Type.Length == 0) wl.AddRange(ea.List());
            else if (ids.Count == 1) wl.Add(ea.Get(ids.First()));
            else if (ids.Count > 1) { foreach (EntityAttribute x in ea.List()) if (ids.Contains(x.ID)) wl.Add(x); }
            else if (Type.Length > 0) {
                // Each attribute is matched by its EntityType value.
                HashSet<EntityType> ft = new HashSet<EntityType>(Type);
                foreach (EntityAttribute x in ea.List()) if (ft.Contains(x.Type)) wl.Add(x);
            }
            // The gathered list is enumerated, so each attribute is a separate pipeline object.
            WriteObject(wl, true);
        }
    }
} 
