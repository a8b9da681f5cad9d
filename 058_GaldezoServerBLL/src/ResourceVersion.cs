/*
 * Read-only REST view of a resource version, exposing its ID, name and creation time.
 */
using System;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class ResourceVersion
	{
		private readonly Galdezo.Server.Connector.ResourceVersion data;

		[RestProperty]
		public string ID => data.ID;

		[RestProperty( Searchable = true )]
		public string Name => data.Name;

		[RestProperty]
		public DateTime? Created => data.Created;

		internal ResourceVersion( Galdezo.Server.Connector.ResourceVersion data )
		{
			// Stored as given; unlike ResourceCatalog, a null is not replaced here.
			this.data = data;
		}
	}
}
