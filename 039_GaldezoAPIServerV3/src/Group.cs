/*
 * A group identity and its collection under the parent path plus "/groups". Groups offers only get
 * and list. A Group's constructor is internal and Description has a protected setter, so callers
 * read groups without creating or editing them here. Get escapes the string ID so that characters
 * such as "/" stay inside one path segment.
 */
using System;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Group")]
    public class Group : Identity {
        [RestProperty] public string Description { get; protected set; }


        internal Group() : base()
        {}
    }

    public class Groups {
        private readonly RestClient client;
        private readonly string path;

		internal Groups(RestClient c, string p) {
			this.client = c;
            this.path   = p + "/groups";
        }

        public Group Get(string id) {
            return client.Get<Group>(path + "/" + Uri.EscapeDataString(id));
        }

        public global::System.Collections.Generic.IEnumerable<Group> List() {
            return client.List<Group>(path);
        }

        public global::System.Collections.Generic.IEnumerable<Group> List(global::System.Collections.Generic.IDictionary<string, object> parameters) {
            return client.List<Group>(client.ConstructPath(path, parameters));
        }
    }
}
