/*
 * Defines the Credential entity and the Credentials accessor, which reads and writes credentials
 * under the parent path plus "/credentials". The entity's own Patch, Delete and AuditingEvents use
 * the client and path held by its Entity base, while the accessor builds ".../credentials/<id>"
 * URLs itself from a RestClient and parent path given at construction. Type has a protected
 * setter, so callers can only read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Credential")]
    public class Credential : Entity<Guid>
    {
        [RestProperty]
        public string Name { get; set; }
        [RestProperty]
        public CredentialType Type { get; protected set; }
        [RestProperty]
        public string Description { get; set; }
        [RestProperty]
        public string Username { get; set; }


        /// <summary>
        /// A new Events accessor scoped to this credential's path is built on each read.
        /// </summary>
        public Events AuditingEvents => new Events(client, path, EventKind.Auditing);

        internal Credential()
        {
        }

        internal Credential(Guid id) : base(id)
        {
        }

        #region Entity overrides

        /// <summary>
        /// Only the property names listed in changes are sent; the result is the credential the
        /// server returns.
        /// </summary>
        public Credential Patch(HashSet<string> changes)
        {
            return Patch(this, changes);
        }

        public Credential Patch(Credential data, HashSet<string> changes)
        {
            return client.Patch<Credential>(path, data, changes.ToArray());
        }

        public void Delete()
        {
            client.Delete(path);
        }

        #endregion
    }

    public class Credentials
    {
        private readonly RestClient context;
        private readonly string path;

        internal Credentials(RestClient context, string path)
        {
            this.context = context;
            this.path = path + "/credentials";
        }

        public Credential Create(Credential data)
        {
            return context.Create<Credential>(path, data);
        }

        public Credential Get(Guid id)
        {
            return context.Get<Credential>(path + "/" + id.ToString());
        }

        public IEnumerable<Credential> List()
        {
            return context.List<Credential>(path);
        }

        /// <summary>
        /// The parameters are turned into the request path by ConstructPath before listing.
        /// </summary>
        public IEnumerable<Credential> List(IDictionary<string, object> parameters)
        {
            return context.List<Credential>(context.ConstructPath(path, parameters));
        }

        public Credential Patch(Credential data, HashSet<string> changes)
        {
            // The target URL comes from data.ID, so data must carry the ID of the credential to
            // change.
            return Patch(data.ID, data, changes);
        }

        public Credential Patch(Guid id, Credential data, HashSet<string> changes)
        {
            return context.Patch<Credential>(path + "/" + id.ToString(), data, changes.ToArray());
        }

        public void Delete(Guid id)
        {
            context.Delete(path + "/" + id.ToString());
        }
    }
}
