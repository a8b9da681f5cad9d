using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class ResourceCatalog
	{
		private readonly Server.Connector.ResourceCatalog data;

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

		internal ResourceCatalog( Server.Connector.ResourceCatalog data )
		{
			this.data = data ?? new Server.Connector.ResourceCatalog();
		}
	}
}
