using System;
using System.Collections.Generic;

namespace Galdezo.API.Service.V3 {
    public class Tags {
        private readonly ApiClient client;

        internal Tags(ApiClient client) {
            this.client = client;
        }

        public IEnumerable<Tag> List(out Int32 count, IDictionary<String, Object> parameters = null) {
            String path = this.client.ConstructPath($"Tags", parameters);
            return this.client.List<Tag>(path, out count);
        }
    }
}
