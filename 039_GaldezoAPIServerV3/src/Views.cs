namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;

	public class Views
	{
		private readonly RestClient client;
		private readonly String path;
		internal Views(RestClient client, String parent)
		{
			this.client = client;
			path = parent + "/views";
		}
	}
}
