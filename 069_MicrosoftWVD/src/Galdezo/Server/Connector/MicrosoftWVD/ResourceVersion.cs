using System;
using System.Collections.Generic;

namespace Galdezo.Server.Connector.MicrosoftWVD
{
    /// <summary>
    /// Defines a <c>ResourceVersion</c> class.
    /// </summary>
    public class ResourceVersion : Galdezo.Server.Connector.ResourceVersion
    {
        /// <summary>
        /// The remote resource.
        /// </summary>
        private readonly Resource m_Resource;

        /// <summary>
        /// The remote provider.
        /// </summary>
        private readonly Provider m_Provider;

        /// <summary>
        /// The connector ID.
        /// </summary>
        internal static readonly string m_ConnectorId = Uri;

        /// <summary>
        /// Gets the ID of the resource version.
        /// </summary>
        public override string ID => m_ID;

        /// <summary>
        /// The resource version ID.
        /// </summary>
        private readonly string m_ID;

        /// <summary>
        /// Gets the connector ID.
        /// </summary>
        public override string ConnectorId => m_ConnectorId;

        /// <summary>
        /// Gets the version name.
        /// </summary>
        public override string Name => m_Name;

        /// <summary>
        /// The resource version name.
        /// </summary>
        private readonly string m_Name;

        /// <summary>
        /// Gets the version creation date.
        /// </summary>
        public override DateTime? Created => m_Created;

        /// <summary>
        /// The version creation date.
        /// </summary>
        private readonly DateTime? m_Created;

        /// <summary>
        /// Initializes a new <c>ResourceVersion</c> class for the specified <paramref name="provider"/>
        /// and <paramref name="resource"/>.
        /// </summary>
        /// <param name="provider">The remote provider.</param>
        /// <param name="resource">The remote resource.</param>
        /// <param name="id">The version ID.</param>
        /// <param name="name">The version name.</param>
        /// <param name="created">The version creation date.</param>
        public ResourceVersion(Provider provider, Resource resource, string id, string name, DateTime? created)
        {
            //Set version properties.
            m_Provider = provider;
            m_Resource = resource;
            m_ID = id;
            m_Name = name;
            m_Created = created;
        }

        /// <summary>
        /// Creates a package for the resource version.
        /// </summary>
        /// <returns>The package version.</returns>
        internal PackageVersion Create(ConnectorContext context, IEnumerable<Setting> settings)
        {
            const string unzip = "7z a -bso0 -bse0 -bsp0 -tzip \"[contentfile]\" \"<{[installfile]}>\"";

            //Create package version.
            var version = new PackageVersion(ID, ConnectorId);

            //Add action set.
            var actionSet = new ActionSet("copy")
            {
                Frequency = ActionSetFrequency.EveryConnection,
                Enabled = true,
                Process = ActionSetProcess.Synchronous,
                Type = ActionSetType.Install
            };

            //Add unzip action.
            var unzipAction = new Action("copy", "copy" + m_Resource.Type, unzip)
            {
                Enabled = true,
                IgnoreError = false,
                Context = ActionContext.Package,
                Settings = new Dictionary<string, object>
                {
                    { "contentfile", $@"{ m_Resource.Type }.zip" },
                    { "contentfileisvalue", true },
                }
            };
            unzipAction.Attributes.Add(new Attribute("contentfile")
            {
                Entity = new Content(m_Provider, m_Resource.Content, $@"{ m_Resource.Type }.zip"),
                Settings = new Dictionary<string, object>
                {
                    { "contentfilename", $@"{ m_Resource.Type }.zip" }
                }
            });
            unzipAction.Attributes.Add(new Attribute("installfile")
            {
                Entity = new EntityReference(EntityType.Other, m_Provider.Extract)
            });

            //Add unzip action to action set.
            actionSet.Actions.Add(unzipAction);

            //Add action set to package.
            version.ActionSets.Add(actionSet);

            //Return package version.
            return version;
        }
    }
}
