/*
 * Describes a content item to the connector framework, built from a content record or from an
 * attribute that references one. GetStream passes the stored GUID, as a string, to the owning
 * Provider to open the bytes.
 */
using System;
using System.IO;
using Galdezo.Server.Connector;

namespace Galdezo.Server.Connector.WeldeVan {
	using API = Galdezo.API.Service.V3;
	public class Content : Galdezo.Server.Connector.Content
	{
		private readonly Provider Provider;
		private Guid ID;
		public Content(Provider provider, API.Content content)
		{
			Provider = provider;
			ID = content.ID;
			Filename = content.Filename;
			Size = content.Size;
			Hash = content.Hash;
		}
		public Content(Provider provider, API.Attribute attribute)
		{
			Provider = provider;
			ID = attribute.Reference.ID;
			// Size and Hash stay unset unless the link is a content record, and Filename stays
			// unset when the settings are null, lack the key or hold null.
			if(attribute.Link is API.Content content) {
				Size = content.Size;
				Hash = content.Hash;
			}
			if((attribute.Settings != null) && (attribute.Settings.TryGetValue("Filename", out object name) == true)) {
				if(name != null) {
					Filename = name.ToString();
				}
			}
		}
		public override Stream GetStream(ConnectorContext context)
		{
			return Provider.OpenResourceStream(context, ID.ToString());
		}
	}
}
