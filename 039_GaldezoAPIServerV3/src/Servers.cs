/*
 * Wraps the '/servers' collection under a parent path. Reads, patches and deletes address
 * '/servers/{guid}'. The class has no Create, so new servers come only from RegisterSatellite.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;
	using global::System.Net;

	public class Servers
	{
		private readonly RestClient client;
		private readonly String path;
		internal Servers(RestClient client, String parent)
		{
			this.client = client;
			path = parent + "/servers";
		}
		public Server Get(Guid id)
		{
			return client.Get<Server>(this.path + "/" + id);
		}
		public IEnumerable<Server> List()
		{
			return client.List<Server>(path);
		}
		public IEnumerable<Server> List(IDictionary<String, Object> parameters)
		{
			return client.List<Server>(this.client.ConstructPath(path, parameters));
		}
		public Server Patch(Server data, HashSet<String> changes)
		{
			// Targets data.ID; a null data throws NullReferenceException before any request is
			// made.
			return Patch(data.ID, data, changes);
		}
		public Server Patch(Guid id, Server data, HashSet<String> changes)
		{
			return this.client.Patch<Server>(this.path + "/" + id, data, changes.ToArray());
		}
		public void Delete(Guid id)
		{
			this.client.Delete(this.path + "/" + id);
		}

		public ServerRegistrationResult RegisterSatellite(Uri url, String name, Byte[] secret)
		{
			// Sends url, name and secret as a keyed dictionary to '/servers/register_satellite'
			// and types the reply as a ServerRegistrationResult.
			return client.Action<ServerRegistrationResult>(path + "/register_satellite", new Dictionary<string, object>
			{
				{ "url", url },
				{ "name", name },
				{ "secret", secret }
			});
		}
	}
}
