/*
 * Wraps one app record (Data) as a connector resource: ID, name, type and icon come from that
 * record, and the state is always Registered. The constructor builds a single ResourceVersion. Its
 * ID comes from the connector's CreateVersion on the app URL, and its creation time is the
 * record's LastUpdated. Create asks that version for a package version that opens the app URL,
 * then wraps it in an enabled, web, offline package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Server.Connector;
using Galdezo.Server.Connector.Okta;

namespace Galdezo.Server.Connector.Okta
{
    public class Resource : Galdezo.Server.Connector.Resource
    {
        private readonly Provider provider;
        private readonly Data data;

        public override string ID
        {
            get { return data.ID; }
        }

        public override Stream Icon
        {
            // A null IconURL returns null without downloading; otherwise every read calls
            // provider.Download again.
            get { return data.IconURL == null ? null : provider.Download(data.IconURL); }
        }

        public override string Name
        {
            get { return data.Name; }
        }

        public override string Type
        {
            get { return data.Type; }
        }

        public override ResourceState State
        {
            get { return ResourceState.Registered; }
        }

        public Resource(Provider provider, Data data)
        {
            this.provider = provider;
            this.data = data;
            // The provider must also be a Connector or this cast throws InvalidCastException; the
            // version name is left null.
            this.Version = new ResourceVersion(provider, this, ((Connector)provider).CreateVersion(data.AppURL), null, data.LastUpdated);
        }

        public override Package Create(ConnectorContext context, IEnumerable<Setting> settings)
        {
            // The constructor always sets Version to a ResourceVersion, so this as-cast yields
            // that instance rather than null.
            var version = (this.Version as ResourceVersion).CreatePackageVersion(context, data.AppURL, settings);
            return new Package(ID, Name, Type)
            {
                Icon = this.Icon,
                Description = data.Name,
                DisplayName = null,
                Enabled = true,
                Offline = true,
                Web = true,
                Version = version
            };
        }

        public class Data
        {
            public string ID { get; set; }

            public string Name { get; set; }

            public string Type { get; set; }

            public string Description { get; set; }

            public string AppURL { get; set; }

            public string IconURL { get; set; }

            /// <summary>
            /// Becomes the Created time of the resource's version.
            /// </summary>
            public DateTime LastUpdated { get; set; }
        }
    }
}
