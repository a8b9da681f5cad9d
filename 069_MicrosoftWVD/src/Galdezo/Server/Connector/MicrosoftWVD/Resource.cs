using Galdezo.Cache;
using Galdezo.Json;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Galdezo.Server.Connector.MicrosoftWVD
{
    /// <summary>
    /// Defines a <c>Resource</c> class.
    /// </summary>
    public class Resource : Galdezo.Server.Connector.Resource
    {
        /// <summary>
        /// The remote provider.
        /// </summary>
        private readonly Provider m_Provider;

        /// <summary>
        /// The resource data.
        /// </summary>
        private readonly Data m_Data;

        /// <summary>
        /// Gets the ID of the resource.
        /// </summary>
        public override string ID => m_Data.ID;

        /// <summary>
        /// Gets a bitmap file containing an icon for the resource.
        /// </summary>
        public override Stream Icon { get { return m_Provider.GetIcon(m_Data.Icon); } }

        /// <summary>
        /// Gets the content of the resource.
        /// </summary>
        public Stream Content { get { return m_Provider.GetContent(m_Data.Content); } }

        /// <summary>
        /// Gets the name of the resource.
        /// </summary>
        public override string Name => m_Data.Name;

        /// <summary>
        /// Gets the type of resource.
        /// </summary>
        public override string Type => m_Data.Type;

        /// <summary>
        /// The regular expression pattern to match binary content.
        /// </summary>
        private static readonly Regex m_Text = new Regex(@"(?![\x20-\x7e])\S", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Gets the state of the resource.
        /// </summary>
        public override ResourceState State => ResourceState.Ready;

        /// <summary>
        /// Initializes a new <c>Resource</c> class for the specified <paramref name="provider"/>
        /// and resource <paramref name="data"/>.
        /// </summary>
        /// <param name="provider">The remote provider.</param>
        /// <param name="data">The resource data.</param>
        public Resource(Provider provider, Data data)
        {
            //Set resource properties.
            m_Provider = provider;
            m_Data = data;

            //Remove binary content.
            var content = m_Text.Replace(Encoding.UTF8.GetString(data.Content), "");

            //Set version response.
            Version = new ResourceVersion(provider, this, provider.CreateVersion(content), null, null);
        }

        /// <summary>
        /// Creates a package for the resource.
        /// </summary>
        /// <returns>The resource package.</returns>
        public override Package Create(ConnectorContext context, IEnumerable<Setting> settings)
        {
            return new Package(ID, Name, Type)
            {
                Icon = Icon,
                Description = m_Data.Name,
                DisplayName = null,
                Enabled = true,
                Offline = true,
                Web = true,
                Version = (Version as ResourceVersion).Create(context, settings),
            };
        }

        /// <summary>
        /// Defines a <c>Data</c> class holding the resource data.
        /// </summary>
        public class Data
        {
            /// <summary>
            /// Gets or sets the ID of the resource.
            /// </summary>
            public string ID { get; set; }

            /// <summary>
            /// Gets or sets the name of the resource.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the type of the resource.
            /// </summary>
            public string Type { get; set; }

            /// <summary>
            /// Gets or sets the description of the resource.
            /// </summary>
            public string Description { get; set; }

            /// <summary>
            /// Gets or sets the icon of the resource.
            /// </summary>
            public byte[] Icon { get; set; }

            /// <summary>
            /// Gets or sets the content of the resource.
            /// </summary>
            public byte[] Content { get; set; }
        }
    }
}
