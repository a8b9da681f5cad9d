/*
 * Models an event collector entity and its collection under the parent path plus
 * "/event_collectors". The base EventCollector holds the fields shared by collector types, and
 * subtypes add their destination settings. Instances patch and delete themselves on their own path
 * and expose auditing events. EventCollectors forwards create, get, list, patch and delete to the
 * RestClient.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.EventCollector")]
    public class EventCollector : Entity<Guid> {
        [RestProperty] public string Name { get; set; }
        /// <summary>
        /// Type has a protected setter, so only the class hierarchy assigns it.
        /// </summary>
        [RestProperty] public string Type { get; protected set; }

        [RestProperty] public bool Enabled { get; set; }

        [RestProperty] public string Description { get; set; } = null;

        /// <summary>
        /// Filters and AuditingFilters start as null rather than empty arrays, so readers must
        /// check for null.
        /// </summary>
        [RestProperty] public string[] Filters { get; set; } = null;
        [RestProperty] public string[] AuditingFilters { get; set; } = null;


        public Events AuditingEvents {
            get { return new Events(client, path, EventKind.Auditing); }
        }


        public EventCollector() : base()
        {}

        public EventCollector(Guid id) : base(id)
        {}

        public EventCollector Patch(HashSet<string> changes) {
            return Patch(this, changes);
        }

        public EventCollector Patch(EventCollector data, HashSet<string> changes) {
            return client.Patch<EventCollector>(path, data, changes.ToArray());
        }

        public void Delete() {
            client.Delete(path);
        }
    }

    public class EventCollectors {
        private readonly RestClient client;
        private readonly string path;

		internal EventCollectors(RestClient c, string p) {
			this.client = c;
            this.path   = p + "/event_collectors";
        }

        public EventCollector Create(EventCollector data) {
            return client.Create<EventCollector>(path, data);
        }

        public EventCollector Get(Guid id) {
            return client.Get<EventCollector>(path + "/" + id);
        }

        public IEnumerable<EventCollector> List() {
            return client.List<EventCollector>(path);
        }

        public IEnumerable<EventCollector> List(IDictionary<string, object> parameters) {
            return client.List<EventCollector>(client.ConstructPath(path, parameters));
        }

        /// <summary>
        /// The path ID comes from data.ID, so data must already hold the collector's ID.
        /// </summary>
        public EventCollector Patch(EventCollector data, HashSet<string> changes) {
            return Patch(data.ID, data, changes);
        }

        public EventCollector Patch(Guid id, EventCollector data, HashSet<string> changes) {
            return client.Patch<EventCollector>(path + "/" + id, data, changes.ToArray());
        }

        public void Delete(Guid id) {
            client.Delete(path + "/" + id);
        }
    }
}
