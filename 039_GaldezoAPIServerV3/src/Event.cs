/*
 * Record of one event, with its kind, type, status, time, identity, source, target and a details
 * map. Every property has a protected setter and the constructor is internal, so callers receive
 * events, such as from Events.Get, rather than building them. Delete is the only operation and
 * acts on the event's own path.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Event")]
    public class Event : Entity<Guid> {
        [RestProperty] public EventKind   Kind      { get; protected set; }
        [RestProperty] public EventType   Type      { get; protected set; }
        [RestProperty] public EventStatus Status    { get; protected set; }
        [RestProperty] public DateTime    CreatedAt { get; protected set; }

        [RestProperty] public IdentityRef Identity  { get; protected set; }
        [RestProperty] public EntityRef   Source    { get; protected set; }
        [RestProperty] public EntityRef   Target    { get; protected set; }

        [RestProperty] public Dictionary<String, Object> Details { get; protected set; }


        internal Event() : base()
        {}

        public void Delete() {
            client.Delete(path);
        }
    }
}
