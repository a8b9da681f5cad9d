/*
 * Tag operations on one entity, rooted at the parent path plus "/tags". Each call uses its own
 * verb subpath: "/add", "/remove" and "/list". Get puts the Guid before "/get", giving
 * "/tags/<id>/get".
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
	public class EntityTags {
		private readonly RestClient client;
		private readonly string path;

		internal EntityTags(RestClient c, string p) {
			this.client = c;
			this.path = p + "/tags";
		}

		public void Add(Tag tag)
        {
			client.Add<Tag>(path + "/add", tag);
        }

        public Tag Get(Guid id)
        {
            return client.Get<Tag>(path + "/" + id + "/get");
        }

        public IEnumerable<Tag> List()
        {
            return client.List<Tag>(path + "/list");
        }

        public IEnumerable<Tag> List(IDictionary<string, object> parameters) {
            return client.List<Tag>(client.ConstructPath(path + "/list", parameters));
        }

        public void Remove(Tag tag)
		{
			client.Remove<Tag>(path + "/remove", tag);
		}
	}
}
