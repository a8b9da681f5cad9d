/*
 * Represents one version of a terminal-server resource and turns it into a package version.
 * AddAttributes builds a version holding a single "Preview" action set with one action. The action
 * is chosen from the Thumbnail property of the VM setting data. An empty thumbnail gives an action
 * that creates one from a checkpoint on the agent. A present thumbnail is injected directly as an
 * image attribute. If the provider has an endpoint, an agent reference is attached to whichever
 * action was chosen. Entitlements fetches the VM setting data for this version's ID and leaves the
 * rest to the provider.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;

namespace Galdezo.Server.Connector.MicrosoftRDS
{
    public class ResourceVersion : Galdezo.Server.Connector.ResourceVersion
    {
        internal static readonly string ConnectorIdentifier;

        private readonly Resource _resource;
        private readonly Provider _provider;
        private readonly string _id;
        private readonly string _name;
        private readonly DateTime? _created;

        public override string ID => _id;
        public override string ConnectorId => ResourceVersion.ConnectorIdentifier;
        public override string Name => _name;
        public override DateTime? Created => _created;

        public ResourceVersion(Provider provider, Resource resource, string id, string name, DateTime? created)
        {
            _provider = provider;
            _resource = resource;
            _id = id;
            _name = name;
            _created = created;
        }

        internal PackageVersion AddAttributes(ConnectorContext context, ManagementObject data, IEnumerable<Setting> settings)
        {
            // The package version reuses this version's ID and the shared connector identifier.
            PackageVersion version = new PackageVersion(this.ID, ResourceVersion.ConnectorIdentifier);

            // A null or whitespace-only thumbnail becomes "", so "  " trims to length 0 and
            // selects the create branch below.
            string thumbnail = data["Thumbnail"] != null ? data["Thumbnail"].ToString().Trim() : "";

            // Create new actionset
            ActionSet set = new ActionSet("Preview")
            {
                Frequency = ActionSetFrequency.Always,
                Enabled = true,
                Process = ActionSetProcess.Parallel,
                Type = ActionSetType.Preview,
            };

            // Add actionset.
            version.ActionSets.Add(set);

            Action action;
            // Exactly one action is built here, so the action set always ends up with a single
            // action.
            if (thumbnail.Length == 0)
            {
                // Create action that can be used to create a thumbnail of a VM with checkpoint
                action = new Action("Powershell", "VM checkpoint preview", "VM.CreateThumbnail")
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.Agent,
                    Settings = new Dictionary<string, object>
                    {
                        { "CheckpointId", _provider._checkpoint },
                        { "Port", 3389 },
                        { "Websocket", data["ComputerName"].ToString() }
                    }
                };
            }
            else
            {
                // Create action that directly sets the thumbnail attribute.
                action = new Action("Powershell", "VM checkpoint preview", "Preview.Inject")
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.Agent,
                    Settings = new Dictionary<string, object>
                    {
                        { "Name", "image" }
                    }
                };
                // The attribute name "image" matches the "Name" setting above, and its content
                // wraps the thumbnail text through the provider, saved with a png extension.
                action.Attributes.Add(new Attribute("image")
                {
                    Entity = new Content(_provider, thumbnail, "image"),
                    Settings = new Dictionary<string, object>
                    {
                        { "Extension", "png" }
                    }
                });
            }

            // Without an endpoint value, the action carries no agent attribute.
            if (_provider.Endpoint.HasValue)
            {
                action.Attributes.Add(new Attribute("agent")
                {
                    Entity = new EntityReference(EntityType.Endpoint, _provider.Endpoint.Value),
                });
            }


            // Add action to set.
            set.Actions.Add(action);

            return version;
        }

        public override IEnumerable<Entitlement> Entitlements(ConnectorContext context)
        {
            // This looks the data up by the version ID, whereas Resource.Create uses the resource
            // ID.
            ManagementObject vmSettingDataObject = _provider.GetVmSettingDataObject(this.ID);

            return _provider.GetEntitlements(vmSettingDataObject);
        }
    }
}
