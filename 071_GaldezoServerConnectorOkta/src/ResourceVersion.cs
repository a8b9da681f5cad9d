/*
 * Holds the identity of one resource version (ID, name and creation time), fixed at construction,
 * and reports a constant connector identifier. Resource.Create calls CreatePackageVersion, which
 * builds a PackageVersion with one action set. That set runs once on open, and its only action
 * carries the app URL under the "URL" setting.
 */
using System;
using System.Collections.Generic;
using Galdezo.Server.Connector;

namespace Galdezo.Server.Connector.Okta
{
    public class ResourceVersion : Galdezo.Server.Connector.ResourceVersion
    {
        private readonly Resource resource;
        private readonly Provider provider;
        private readonly string id;
        private readonly string name;
        private readonly DateTime? created;

        public override string ID
        {
            get { return id; }
        }

        public override string ConnectorId
        {
            get { return ConnectorIdentifier; }
        }

        public override string Name
        {
            get { return name; }
        }

        public override DateTime? Created
        {
            get { return created; }
        }

        public ResourceVersion(Provider provider, Resource resource, string id, string name, DateTime? created)
        {
            this.provider = provider;
            this.resource = resource;
            this.id = id;
            this.name = name;
            this.created = created;
        }

        internal PackageVersion CreatePackageVersion(ConnectorContext context, string appURL, IEnumerable<Setting> settings)
        {
            // The package version reuses this version's ID and the same connector identifier that
            // ConnectorId reports.
            var r = new PackageVersion(ID, ConnectorIdentifier);

            var set = new ActionSet("Catalyst sequence")
            {
                Frequency = ActionSetFrequency.Once,
                Enabled = true,
                Process = ActionSetProcess.None,
                Type = ActionSetType.Open
            };

            // The action shares the set's display name, and the URL is its only setting, so a null
            // appURL is stored as a null value rather than rejected.
            var a1 = new Action("Catalyst sequence", "App.Openlink", "Galdezo.OpenWeb")
            {
                Enabled = true,
                IgnoreError = false,
                Context = ActionContext.Self,
                Settings = new Dictionary<string, object>()
                {
                    { "URL", appURL }
                }
            };
            // This is the set's only action, and the set becomes the package version's only action
            // set.
            set.Actions.Add(a1);

            r.ActionSets.Add(set);

            return r;
        }

        /// <summary>
        /// Being static and fixed, this identifier is shared by every version and by every package
        /// version those versions build.
        /// </summary>
        internal static readonly string ConnectorIdentifier = "{32971D3F-0125-462B-BD09-7B04AD0AF90E}";
    }
}
