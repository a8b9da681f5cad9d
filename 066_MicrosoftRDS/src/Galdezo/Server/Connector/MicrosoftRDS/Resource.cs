/*
 * Wraps a WMI management object describing a terminal server as a connector resource. The name,
 * icon bytes and version are read once in the constructor. The state is always reported as
 * present. Create looks up the VM setting data for this resource's ID through the provider. It
 * then builds a Package whose version gets its preview action set from
 * ResourceVersion.AddAttributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace Galdezo.Server.Connector.MicrosoftRDS
{
    public class Resource : Galdezo.Server.Connector.Resource
    {
        private readonly Provider _provider;
        private readonly byte[] _icon;
        private readonly string _id;
        private readonly string _name;
        private readonly string _type;

        public override string ID => _id;
        /// <summary>
        /// A new stream is built from the stored bytes on every read; _icon is null when
        /// DisplayIcon is missing or not a byte array.
        /// </summary>
        public override Stream Icon => _provider.GetIcon(_icon);
        public override string Name => _name;
        public override string Type => _type;
        public override ResourceState State => ResourceState.Present;

        public Resource(Provider provider, ManagementObject data, string id)
        {
            _provider = provider;
            _id = id;

            // ElementName must be present, since a null value makes ToString throw.
            _name = data["ElementName"].ToString();
            _type = "Terminalserver";
            _icon = data["DisplayIcon"] as byte[];

            // The provider must also be a Connector, or the cast throws; a missing Version becomes
            // an empty string, and the version gets no name or creation date.
            this.Version = new ResourceVersion(provider, this, ((Connector)provider).CreateVersion(data["Version"] != null ? data["Version"].ToString().Trim() : ""), null, null);
        }

        public override Package Create(ConnectorContext context, IEnumerable<Setting> settings)
        {
            // The lookup runs again on every Create call, so the package reflects the VM data at
            // that moment.
            ManagementObject vmSettingDataObject = _provider.GetVmSettingDataObject(this.ID);

            return new Package(this.ID, this.Name, this.Type)
            {
                Icon = this.Icon,
                Enabled = true,
                Offline = true,
                Web = true,
                Version = (this.Version as ResourceVersion).AddAttributes(context, vmSettingDataObject, settings)
            };
        }
    }
}
