/*
 * Gives read-only access to identities under the parent path plus "/identities", by string ID or
 * as a list that can be filtered with parameters.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    public class Identities
    {
        private readonly RestClient context;
        private readonly string path;

        internal Identities(RestClient context, string path)
        {
            this.context = context;
            this.path = path + "/identities";
        }

        public Identity Get(string id)
        {
            return context.Get<Identity>(path + "/" + Uri.EscapeDataString(id));
        }

        public IEnumerable<Identity> List()
        {
            return context.List<Identity>(path);
        }

        public IEnumerable<Identity> List(IDictionary<string, object> parameters)
        {
            return context.List<Identity>(context.ConstructPath(path, parameters));
        }
    }
}
