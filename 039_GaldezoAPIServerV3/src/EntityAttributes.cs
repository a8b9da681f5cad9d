/*
 * Collection view for an entity's attributes, rooted at the parent path plus "/attributes".
 * Attributes are keyed by string rather than Guid, so Get, Patch and Delete pass the ID through
 * Uri.EscapeDataString before appending it. An ID of "a/b" becomes "a%2Fb" and stays one path
 * segment.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Galdezo.Rest;


namespace Galdezo.API.Server.V3 {
    public class EntityAttributes {
        private readonly RestClient client;
        private readonly string path;

		internal EntityAttributes(RestClient c, string p) {
			this.client = c;
            this.path   = p + "/attributes";
        }

        public EntityAttribute Create(EntityAttribute data) {
            return client.Create<EntityAttribute>(path, data);
        }

        /// <summary>
        /// Uri.EscapeDataString throws ArgumentNullException for a null id, before any request is
        /// made.
        /// </summary>
        public EntityAttribute Get(string id) {
            return client.Get<EntityAttribute>(path + "/" + Uri.EscapeDataString(id));
        }

        public IEnumerable<EntityAttribute> List() {
            return client.List<EntityAttribute>(path);
        }

        public IEnumerable<EntityAttribute> List(IDictionary<string, object> parameters) {
            return client.List<EntityAttribute>(client.ConstructPath(path, parameters));
        }

        public EntityAttribute Patch(EntityAttribute data, HashSet<string> changes) {
            return Patch(data.ID, data, changes);
        }

        public EntityAttribute Patch(string id, EntityAttribute data, HashSet<string> changes) {
            return client.Patch<EntityAttribute>(path + "/" + Uri.EscapeDataString(id), data, changes.ToArray());
        }

        public void Delete(string id) {
            client.Delete(path + "/" + Uri.EscapeDataString(id));
        }
    }
}
