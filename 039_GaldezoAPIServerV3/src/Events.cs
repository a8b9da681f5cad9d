/*
 * Read-only event view for any entity path. The kind picks the subpath: Auditing maps to "/audits"
 * and every other kind to "/events". It offers get by Guid and listing, with or without query
 * parameters.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
    public class Events {
        private readonly RestClient client;
        private readonly string path;


		internal Events(RestClient c, string p, EventKind k) {
			this.client = c;
            this.path   = p + (k == EventKind.Auditing ? "/audits" : "/events");
        }

        public Event Get(Guid id) {
            return client.Get<Event>(path + "/" + id);
        }

        public IEnumerable<Event> List() {
            return client.List<Event>(path);
        }

        public IEnumerable<Event> List(IDictionary<string, object> parameters) {
            return client.List<Event>(client.ConstructPath(path, parameters));
        }
    }
}
