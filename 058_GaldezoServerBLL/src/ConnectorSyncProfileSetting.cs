/*
 * Represents one setting of a connector's sync profile, carrying a serialized Type and Value. It
 * can be built from a definition, which fixes its ID, Type and Value, or be created empty and find
 * its definition later through the parent connector's sync profile; the definition also drives the
 * options annotation sent over REST.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL
{
    public class ConnectorSyncProfileSetting : EmbeddedEntity<string>
    {
        private readonly SyncProfileSettingDefinition definition;

        [JsonProperty]
        [RestProperty]
        public ConnectorSyncProfilePropertyType Type { get; set; }

        [JsonProperty]
        [RestProperty]
        public object Value { get; set; }

        /// <summary>
        /// Prefers the definition given at construction, then looks the ID up in the parent
        /// connector's SyncProfile; with neither, the field is null and so is the result.
        /// </summary>
        internal SyncProfileSettingDefinition Definition
        {
            get
            {
                if (definition != null)
                {
                    return definition;
                }

                if ((Parent as Connector).SyncProfile.TryGetDefinition(ID, out SyncProfileSettingDefinition definitionValue))
                {
                    return definitionValue;
                }

                return definition;
            }
        }

        public ConnectorSyncProfileSetting()
        {
        }

        public ConnectorSyncProfileSetting(SyncProfileSettingDefinition definition)
        {
            this.definition = definition;

            id = definition.ID;

            // Flags are tested in the order Source, Target, Fixed and the first match wins, so a
            // definition flagged Source and Target becomes Source; with none of them set, Type
            // keeps its default.
            if (definition.Type.HasFlag(SyncProfileSettingTypeFlags.Source))
            {
                Type = ConnectorSyncProfilePropertyType.Source;
            }
            else if (definition.Type.HasFlag(SyncProfileSettingTypeFlags.Target))
            {
                Type = ConnectorSyncProfilePropertyType.Target;
            }
            else if (definition.Type.HasFlag(SyncProfileSettingTypeFlags.Fixed))
            {
                Type = ConnectorSyncProfilePropertyType.Fixed;
            }

            Value = definition.Value;
        }

        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (Definition is SyncProfileSettingDefinition definitionValue)
            {
                List<IRestAnnotation> annotations = new List<IRestAnnotation>(base.GetAnnotations(request));
                List<string> supported = new List<string>();
                // Lists each supported type's name in the order Source, Target, Fixed as the
                // Options annotation; without a definition only the base annotations are returned.
                if (definitionValue.Supported.HasFlag(SyncProfileSettingTypeFlags.Source))
                {
                    supported.Add(ConnectorSyncProfilePropertyType.Source.ToString());
                }
                if (definitionValue.Supported.HasFlag(SyncProfileSettingTypeFlags.Target))
                {
                    supported.Add(ConnectorSyncProfilePropertyType.Target.ToString());
                }
                if (definitionValue.Supported.HasFlag(SyncProfileSettingTypeFlags.Fixed))
                {
                    supported.Add(ConnectorSyncProfilePropertyType.Fixed.ToString());
                }
                annotations.Add(new RestAnnotation(Rest.Annotations.AnnotationNames.Options, supported));

                return annotations;
            }
            
            return base.GetAnnotations(request);
        }
    }
}
