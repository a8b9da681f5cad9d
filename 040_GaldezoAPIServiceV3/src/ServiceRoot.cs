using System;

namespace Galdezo.API.Service.V3 {
    /// <summary>
    /// Entry point of the service API of a (remote) server: the client and the collections it serves.
    /// </summary>
    public class ServiceRoot {
        private readonly ApiClient client;

        public ServiceRoot(Uri service, String username, String password, Boolean useNtlmAuthentication = false) {
            client = new ApiClient(service, username, password, useNtlmAuthentication);
            Packages = new Packages(client);
            Categories = new Categories(client);
            Tags = new Tags(client);
            Contents = new Contents(client);
        }

        public Packages Packages { get; }

        public Categories Categories { get; }

        public Tags Tags { get; }

        public Contents Contents { get; }
    }
}
