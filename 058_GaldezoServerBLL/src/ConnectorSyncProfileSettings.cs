/*
 * Holds the settings of a connector's sync profile as an embedded set built on the profile's
 * definitions: stored settings are returned where present, and any definition without one is
 * filled by a new setting built from it. Writes through this set are refused, and IDs outside the
 * definitions are not served.
 */
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL
{
    public class ConnectorSyncProfileSettings : EmbeddedEntitySet<string, ConnectorSyncProfileSetting>
    {
        private readonly Dictionary<string, SyncProfileSettingDefinition> definitions = new Dictionary<string, SyncProfileSettingDefinition>();

        public ConnectorSyncProfileSettings()
        {
        }

        public ConnectorSyncProfileSettings(IEnumerable<SyncProfileSettingDefinition> syncProfile) : this()
        {
            Initialize(syncProfile);
        }

        /// <summary>
        /// Adds definitions by ID; a repeated ID replaces the earlier one, and later calls add to
        /// those already held rather than clearing them.
        /// </summary>
        public void Initialize(IEnumerable<SyncProfileSettingDefinition> syncProfile)
        {
            foreach (SyncProfileSettingDefinition definition in syncProfile)
            {
                definitions[definition.ID] = definition;
            }
        }

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // A write action is always refused; other actions fall back to the base check.
            if (action.Equals(DAL.Authorization.WRITE))
            {
                return false;
            }

            return base.IsAuthorized(environment, action);
        }

        internal bool TryGetDefinition(string name, out SyncProfileSettingDefinition definition)
        {
            return definitions.TryGetValue(name, out definition);
        }

        /// <inheritdoc />
        public override ConnectorSyncProfileSetting Get(EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Verify that this setting exists in the profile
            if (!definitions.TryGetValue(id, out SyncProfileSettingDefinition definition))
            {
                return null;
            }

            // A stored setting is returned as is; otherwise one is built from the definition, with
            // its value, and claimed with the parent entity and this set.
            ConnectorSyncProfileSetting setting = base.Get(context, id, behavior, access);
            if (setting == null)
            {
                setting = new ConnectorSyncProfileSetting(definition);
                setting.Claim(Parent as Entity, this);
            }

            return setting;
        }

        /// <inheritdoc />
        public override IEnumerable<ConnectorSyncProfileSetting> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            Dictionary<string, ConnectorSyncProfileSetting> settings = new Dictionary<string, ConnectorSyncProfileSetting>();

            // Inject settings in the collection that are already set
            foreach (ConnectorSyncProfileSetting setting in base.List(context, behavior, access))
            {
                // Stored settings keyed by ID; a duplicate ID keeps the last one listed.
                settings[setting.ID] = setting;
            }

            // Iterate through the profile
            foreach (SyncProfileSettingDefinition definition in definitions.Values)
            {
                // Output follows the definitions, one setting each; a stored setting whose ID has
                // no definition is left out, and a missing one is built and claimed as in Get.
                if (!settings.TryGetValue(definition.ID, out ConnectorSyncProfileSetting setting))
                {
                    setting = new ConnectorSyncProfileSetting(definition);
                    setting.Claim(Parent as Entity, this);

                    yield return setting;
                    continue;
                }

                yield return setting;
            }
        }
    }
}
