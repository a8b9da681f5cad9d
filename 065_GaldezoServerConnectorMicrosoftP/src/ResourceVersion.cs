/*
 * Describes one version of a print-queue resource and builds the package version that installs it.
 * Create makes a single install action set that always runs on the target. That set holds one
 * system-context action whose PrinterPath setting is the cache key passed in by the resource. When
 * the provider has a fallback value, the action also gets a ConnectorDependency attribute pointing
 * at that manifest.
 */
using System;
using System.Collections.Generic;
using Galdezo.Server.Connector.KeyValues;

namespace Galdezo.Server.Connector.MicrosoftPrintServer
{
    public class ResourceVersion : Server.Connector.ResourceVersion {
        /// <summary>
        /// Connector name used both as the ConnectorId and as the connector of every package
        /// version that Create builds.
        /// </summary>
        internal static readonly string Connector = @"Microsoft Print Server";

        readonly Resource resource;
        readonly Provider provider;

        readonly string _ID;
        readonly string _Name;
        readonly DateTime? _Created;

        public override string ID
        {
            get { return _ID; }
        }

        public override string ConnectorId
        {
            get { return Connector; }
        }

        public override string Name
        {
            get { return _Name; }
        }

        public override DateTime? Created
        {
            get { return _Created; }
        }

        public ResourceVersion(Provider provider, Resource resource, string id, string name, DateTime? created)
        {
            this.provider = provider;
            this.resource = resource;

            this._ID = id;
            this._Name = name;
            this._Created = created;
        }

        internal PackageVersion Create(ConnectorContext context, string cachekey, IEnumerable<Setting> settings)
        {
            // The package version reuses this version's ID.
            var result = new PackageVersion(ID, Connector);

            var actionset = new ActionSet(@"install")
            {
                Frequency = ActionSetFrequency.Always,
                Enabled = true,
                Process = ActionSetProcess.Target,
                Type = ActionSetType.Install
            };
            result.ActionSets.Add(actionset);

            var action = new Action(@"Galdezo.MicrosoftPrintServer", @"Install Printer App", @"Install Microsoft printer")
            {
                Enabled = true,
                IgnoreError = false,
                Context = ActionContext.System,
                Settings = new Dictionary<string, dynamic>() {
                        { @"PrinterPath", cachekey }
                    }
            };

            // Without a fallback value the action carries no dependency attribute.
            if (provider.Fallback.HasValue)
                action.Attributes.Add(new Attribute(@"ConnectorDependency")
                {
                    Entity = new EntityReference(EntityType.CaCManifest, provider.Fallback.Value)
                });

            actionset.Actions.Add(action);

            return result;
        }
    }
}
