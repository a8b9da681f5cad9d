/*
 * Holds one version's ID, name and creation time for a Resource, and sends dependency and
 * entitlement lookups to the provider keyed by the owning resource's ID.
 */
namespace Galdezo.Server.Connector.WeldeVan
{
	using System;
	using System.Collections.Generic;

	public class ResourceVersion : Galdezo.Server.Connector.ResourceVersion
	{
		internal static readonly string connectorId;
		private readonly Resource resource;
		private readonly Provider provider;
		private readonly string resourceVersionId;
		private readonly string name;
		private readonly DateTime? created;

		public override string ID => resourceVersionId;

		public override string ConnectorId => connectorId;

		public override string Name => name;

		public override DateTime? Created => created;


		/// <summary>
		/// Because created arrives as a non-nullable DateTime, Created never returns null for
		/// instances built here.
		/// </summary>
		internal ResourceVersion(Provider provider, Resource resource, string resourceVersionId, string name, DateTime created)
		{
			this.provider = provider;
			this.resource = resource;
			this.resourceVersionId = resourceVersionId;
			this.name = name;
			this.created = created;
		}

		/// <summary>
		/// The owning resource's ID is passed, not this version's ID.
		/// </summary>
		public override IEnumerable<Entity> Dependencies(ConnectorContext context) => provider.CreateResourceDependencies(context, resource.ID);

		public override IEnumerable<Entitlement> Entitlements(ConnectorContext context) => provider.CreateResourceEntitlements(context, resource.ID);
	}
}
