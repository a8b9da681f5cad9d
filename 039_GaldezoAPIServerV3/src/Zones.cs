namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;

	public class Zones
	{
		private readonly RestClient client;
		private readonly String path;
		internal Zones(RestClient client, String parent)
		{
			this.client = client;
			path = parent + "/zones";
		}
		public Zone Create(Zone data)
		{
			return client.Create<Zone>(path, data);
		}
		public Zone Get(Guid id)
		{
			return client.Get<Zone>(path + "/" + id);
		}
		public IEnumerable<Zone> List()
		{
			return client.List<Zone>(path);
		}
		public IEnumerable<Zone> List(IDictionary<String, Object> parameters)
		{
			return client.List<Zone>(client.ConstructPath(path, parameters));
		}
		public void Delete(Guid id)
		{
			client.Delete(path + "/" + id);
		}
	}
}
