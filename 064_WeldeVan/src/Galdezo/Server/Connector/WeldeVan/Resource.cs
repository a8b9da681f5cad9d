/*
 * Wraps a package record from either of two API shapes as a connector resource, copying its ID,
 * icon reference, name and type into strings and building its ResourceVersion from the record's
 * version data. The stored provider is used only on demand: Icon asks it for icon bytes when read,
 * and Create hands it this resource's ID.
 */
namespace Galdezo.Server.Connector.WeldeVan
{
	using Galdezo.API.Server.V2.Package;
	using System;
	using System.Collections.Generic;
	using System.IO;

	public class Resource : Galdezo.Server.Connector.Resource
	{
		private readonly string icon;
		private readonly Provider provider;
		private readonly string resourceId;
		private readonly string resourceName;
		private readonly string resourceType;

		public override string ID => resourceId;

		/// <summary>
		/// A missing icon reference returns null without calling the provider.
		/// </summary>
		public override Stream Icon => icon == null ? null : provider.OpenIconStream(null, icon);

		public override string Name => resourceName;

		public override string Type => resourceType;

		public override ResourceState State => ResourceState.Enabled;

		internal Resource(Provider provider, ListResponseEntry package)
		{
			this.provider = provider;
			resourceId = package.packageId.ToString();
			// A package without an icon leaves icon null, which Icon relies on.
			icon = package.icon?.ToString();
			resourceName = package.name;
			resourceType = package.type.ToString();
			Version = new ResourceVersion(provider, this, package.version.id?.ToString(), package.version.name, package.version.created);
		}

		internal Resource(Provider provider, Galdezo.API.Service.V3.Package package)
		{
			this.provider = provider;
			resourceId = package.ID.ToString();
			icon = package.Icon?.ID.ToString();
			resourceName = package.Name;
			resourceType = package.Type;
			var version = package.Version;
			Version = new ResourceVersion(provider, this, version.ID.ToString(), version.Name, version.CreatedAt);
		}

		/// <summary>
		/// Only the ID reaches the provider; the settings argument is not passed on.
		/// </summary>
		public override Package Create(ConnectorContext context, IEnumerable<Setting> settings) => provider.CreateResourcePackage(context, ID);
	}
}
