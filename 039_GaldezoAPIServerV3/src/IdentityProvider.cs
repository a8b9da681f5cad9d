/*
 * Models an identity provider entity and a collection that creates, reads, lists, patches and
 * deletes providers under a parent path. IdentityProviders appends "/idpr" to the parent path and
 * forms item URLs by adding the Guid's string form. An IdentityProvider instance patches or
 * deletes itself through the client and path it carries. It also opens its auditing events through
 * a new Events wrapper on that same path.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.IdentityProvider")]
    public class IdentityProvider : Entity<Guid>
    {
        [RestProperty]
        public string Name { get; set; }
        [RestProperty]
        public bool Enabled { get; set; }
        [RestProperty]
        public string Description { get; set; }
        [RestProperty]
        public string Type { get; set; }

        /// <summary>
        /// A new Events wrapper is built on each access, bound to this provider's path and limited
        /// to the auditing kind.
        /// </summary>
        public Events AuditingEvents => new Events(client, path, EventKind.Auditing);

        /// <summary>
        /// Only code in this assembly can create an empty instance; outside code reaches the id
        /// constructor only through a subclass.
        /// </summary>
        internal IdentityProvider() { }

        protected IdentityProvider(Guid id) : base(id) { }

        public IdentityProvider Patch(HashSet<string> changes)
        {
            return Patch(this, changes);
        }

        public IdentityProvider Patch(IdentityProvider data, HashSet<string> changes)
        {
            // Only the property names in changes go with the request; the HashSet has already
            // removed duplicates, and a null set makes ToArray throw.
            return client.Patch(path, data, changes.ToArray());
        }

        public void Delete()
        {
            client.Delete(path);
        }
    }

    public class IdentityProviders
    {
        private readonly RestClient client;
        private readonly string path;

        internal IdentityProviders(RestClient client, string path)
        {
            this.client = client;
            this.path = path + "/idpr";
        }
        public IdentityProvider Create(IdentityProvider data)
        {
            return client.Create(path, data);
        }
        public IdentityProvider Get(Guid id)
        {
            return client.Get<IdentityProvider>(path + "/" + id.ToString());
        }
        public IEnumerable<IdentityProvider> List()
        {
            return client.List<IdentityProvider>(path);
        }

        public IEnumerable<IdentityProvider> List(IDictionary<string, object> parameters)
        {
            return client.List<IdentityProvider>(client.ConstructPath(path, parameters));
        }
        public IdentityProvider Patch(IdentityProvider data, HashSet<string> changes)
        {
            // The URL is chosen from data.ID, so data must hold the identifier of an existing
            // provider.
            return Patch(data.ID, data, changes);
        }

        public IdentityProvider Patch(Guid id, IdentityProvider data, HashSet<string> changes)
        {
            // Guid.ToString() uses the hyphenated "D" format, which becomes the last path segment.
            return client.Patch(path + "/" + id.ToString(), data, changes.ToArray());
        }
        public void Delete(Guid id)
        {
            client.Delete(path + "/" + id.ToString());
        }
    }
}
