/*
 * Read-only REST view of a resource's catalog entry, with each property read from the wrapped
 * connector catalog.
 */
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class ResourceCatalog
	{
		private readonly Galdezo.Server.Connector.ResourceCatalog data;

		[RestProperty]
		public string Description => data.Description;

		[RestProperty]
		public string Excerpt => data.Excerpt;

		[RestProperty]
		public string DisplayName => data.DisplayName;

		[RestProperty]
		public string Website => data.Website;

		[RestProperty]
		public bool Featured => data.Featured;

		internal ResourceCatalog( Galdezo.Server.Connector.ResourceCatalog data )
		{
			// A null catalog is replaced by an empty one, so reads do not throw.
			this.data = data ?? new Galdezo.Server.Connector.ResourceCatalog();
		}
	}
}
