/*
 * Implements Get-GaldezoContent, which fetches content items from context.Root.Contents by GUID.
 * The GUIDs come either directly through ID or from Content-typed references. Both parameters
 * accept pipeline input, and each record is resolved separately.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Internal;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Management.Automation;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;

namespace Galdezo.Server.PowerShell.Commands {
    [Cmdlet(VerbsCommon.Get, "GaldezoContent", DefaultParameterSetName = "ID")] [OutputType(new string[] { "Content" })]
    public class GetContent : BaseCmdlet
    {
        // ID and EntityRef sit in separate parameter sets at position 0, so each call binds
        // exactly one of them, and ID is the default.
        [Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true)] [ValidateNotNullOrEmpty] public Guid[] ID { get => _id; set => _id = value; } private Guid[] _id;
        [Parameter(Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true, Mandatory = true)] [ValidateNotNullOrEmpty] public EntityRef[] EntityRef { get => _entityRef; set => _entityRef = value; } private EntityRef[] _entityRef;

        protected override void ProcessRecord(GaldezoContext context) {
            HashSet<Guid> ids = new HashSet<Guid>();
            // Duplicates within one record are merged, but the set is rebuilt on every record, so
            // the same GUID piped twice is fetched twice.
            if (ID != null) foreach (Guid id in ID) ids.Add(id);
            if (EntityRef != null) foreach (EntityRef cr in EntityRef) if (cr.Type == EntityType.Content) ids.Add(cr.ID);
            // Each distinct ID is fetched with its own Get and written at once, in the set's own
            // order, which need not be the input order.
            foreach (Guid id in ids) WriteObject(context.Root.Contents.Get(id));
        }
    }   
} 
