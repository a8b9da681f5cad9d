/*
 * Event collector subtype adding a client certificate, a URI, string tag pairs and an access
 * token. ClientCertificateRef has a protected setter, so callers set ClientCertificate and only
 * read the reference. The parameterless constructor passes Guid.Empty to the Guid overload.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.EventCollector.Splunk.Provider")]
    public class EventCollectorSplunk : EventCollector {
        [RestProperty] public Certificate ClientCertificate    { get; set; }
        [RestProperty] public EntityRef   ClientCertificateRef { get; protected set; }
        [RestProperty] public string      Uri { get; set; }
        [RestProperty] public Dictionary<String, String> EventTags { get; set; }
        [RestProperty] public string      AccessToken { get; set; }


        public EventCollectorSplunk() : this(Guid.Empty)
        {}

        public EventCollectorSplunk(Guid id) : base(id)
        {}
    }
}
