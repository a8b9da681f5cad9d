namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;

	public class ZoneDomains
	{
		private readonly RestClient client;
		private readonly String path;
		internal ZoneDomains(RestClient client, String parent)
		{
			this.client = client;
			path = parent + "/domains";
		}
		public ZoneDomain Create(ZoneDomain data)
		{
			return client.Create<ZoneDomain>(path, data);
		}
		public ZoneDomain Get(Guid id)
		{
			return client.Get<ZoneDomain>(path + "/" + id);
		}
		public IEnumerable<ZoneDomain> List()
		{
			return client.List<ZoneDomain>(path);
		}
		public IEnumerable<ZoneDomain> List(IDictionary<String, Object> parameters)
		{
			return client.List<ZoneDomain>(client.ConstructPath(path, parameters));
		}
	}
}
