/*
 * Wraps the collection of identity sources below a parent path, forwarding create, get, list,
 * patch and delete calls to the shared RestClient. The constructor appends "/ids" to the parent
 * path. Each method then builds its own URL from that base, adding further segments and the Guid's
 * string form where an item is addressed. Results come back typed as the base IdentitySource.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
    public class IdentitySources
    {
        private readonly RestClient client;
        private readonly string path;

        internal IdentitySources(RestClient client, string path)
        {
            this.client = client;
            this.path = path + "/ids";
        }
        public IdentitySource Create(IdentitySource data)
        {
            return client.Create(path + "/ids", data);
        }
        public IdentitySource Get(Guid id)
        {
            return client.Get<IdentitySource>(path + "/ids/" + id.ToString() + "/ids");
        }
        public IEnumerable<IdentitySource> List()
        {
            return client.List<IdentitySource>(path + "/ids");
        }

        public IEnumerable<IdentitySource> List(IDictionary<string, object> parameters)
        {
            // Query parameters are merged into the list URL by ConstructPath before the request is
            // made.
            return client.List<IdentitySource>(client.ConstructPath(path + "/ids", parameters));
        }
        public IdentitySource Patch(IdentitySource data, HashSet<string> changes)
        {
            // The target is taken from data.ID, so data must already carry the identifier of the
            // source to change.
            return Patch(data.ID, data, changes);
        }

        public IdentitySource Patch(Guid id, IdentitySource data, HashSet<string> changes)
        {
            return client.Patch(path + "/ids/" + id.ToString() + "/ids", data, changes.ToArray());
        }
        public void Delete(Guid id)
        {
            client.Delete(path + "/ids/" + id.ToString());
        }
    }
}
