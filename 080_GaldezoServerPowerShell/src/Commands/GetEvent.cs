using System;
using System.Management.Automation;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="description">Get audit events.</para>
    /// <para type="description">Retrieve audit events based on their ID.</para>
    /// <para type="description">Or retrieve audit events based on the Identity, Type or Source given.</para>
    /// <para type="description">Returns the retrieved audit events objects to the pipeline.</para>
    /// </summary>
    /// <example>
    /// <para>Retrieve a audit event based on its ID</para>
    /// <code>Get-GaldezoEvent 6ca19fcf-0f16-4d29-bfd7-02e6f46ebf84</code>
    /// </example>
    /// <example>
    /// <para>Retrieve audit events based on their ID, passed form the pipeline</para>
    /// <code>Get-GaldezoEvent 6ca19fcf-0f16-4d29-bfd7-02e6f46ebf84, d66e85e3-dfa6-4c2a-8fad-b5e746b79b0e</code>
    /// </example>
    /// <example>
    /// <para>Retrieve audit events based on a reference object from the pipeline</para>
    /// <code>fd026c89-b10d-4379-8d04-57db98009ae0 | Get-GaldezoEvent</code>
    /// </example>
    [Cmdlet(VerbsCommon.Get, "GaldezoEvent", DefaultParameterSetName = "None"), OutputType("Event")]
    public class GetEvent : BaseCmdlet
    {
        private readonly HashSet<Guid> filter = new HashSet<Guid>();

        /// <summary>
        /// <para type="description">The ID of the audit event.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        /// <summary>
        /// <para type="description">The entity of the source to provide audit events for.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Entity", ValueFromPipeline = true, Mandatory = true), ValidateNotNull]
        public Types.Entity Entity { get; set; }

        /// <summary>
        /// <para type="description">The entity reference of the source to provide audit events for.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Identity", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.IdentityRef[] IdentityRef { get; set; }

        /// <summary>
        /// <para type="description">The entity reference of the source to provide audit events for.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Source", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.EntityRef[] SourceRef { get; set; }

        /// <summary>
        /// <para type="description">Get only audit events of the provided type.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Type", Mandatory = true), ValidateNotNullOrEmpty]
        public API.Server.V3.EventType[] Type { get; set; } = new API.Server.V3.EventType[] { };

        /// <summary>
        /// Collects IDs to retrieve from the pipeline.
        /// </summary>
        /// <param name="context"></param>
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID != null)
                foreach (Guid id in ID)
                    this.filter.Add(id);
            if (IdentityRef != null)
                foreach (Types.IdentityRef identityRef in IdentityRef)
                    if (identityRef.Type == API.Server.V3.IdentityType.Device && identityRef.ID.StartsWith("guid:", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(identityRef.ID.Substring(6), out Guid partnerid))
                        this.filter.Add(partnerid);
            if (SourceRef != null)
                foreach (Types.EntityRef sourceRef in SourceRef)
                    this.filter.Add(sourceRef.ID);
        }

        /// <summary>
        /// Retrieves all the required audit events and writes them to the pipeline.
        /// </summary>
        /// <param name="context"></param>
        protected override void Postprocess(GaldezoContext context)
        {
            // Declare a list to store the audit events.
            List<object> collectedObjects = new List<object>(this.filter.Count);

            // Get events from an optional entity.
            API.Server.V3.Events context_events = Types.Event.GetEvents(Entity);

            // Retrieve all audit events if no references are passed.
            while (true)
            {
                if (context_events == null)
                    return;
                if (this.filter.Count == 0 && this.Type.Length == 0)
                {
                    collectedObjects.AddRange(context_events.List());
                    break;
                }
                if (this.filter.Count == 1)
                {
                    collectedObjects.Add(context_events.Get(this.filter.First()));
                    break;
                }
                if (this.filter.Count > 1)
                {
                    foreach (API.Server.V3.Event apiobject in context_events.List())
                        if (this.filter.Contains(apiobject.ID))
                            collectedObjects.Add(apiobject);
                    break;
                }
                if (this.Type.Length == 0)
                    break;
                HashSet<API.Server.V3.EventType> filter = new HashSet<API.Server.V3.EventType>(this.Type);
                foreach (API.Server.V3.Event entry in context_events.List())
                    if (filter.Contains(entry.Type))
                        collectedObjects.Add(entry);
                break;
            }

            // Write the retrieved objects to the pipeline.
            WriteObject(collectedObjects, true);
        }
    }
}
