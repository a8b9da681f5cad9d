/*
 * Event collector subtype adding a workspace ID, key and URI. Its parameterless constructor chains
 * to the Guid overload with Guid.Empty instead of the base parameterless constructor.
 */
using Galdezo.Rest;
using System;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.EventCollector.MicrosoftSentinel.Provider")]
    public class EventCollectorMicrosoftSentinel : EventCollector {
        [RestProperty] public string         WorkspaceID { get; set; }
        [RestProperty] public string         Key         { get; set; }
        [RestProperty] public string         Uri         { get; set; }

        public EventCollectorMicrosoftSentinel() : this(Guid.Empty)
        {}

        public EventCollectorMicrosoftSentinel(Guid id) : base(id)
        {}
    }
}
