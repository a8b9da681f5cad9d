/*
 * Wraps '/settings' under a parent path. Unlike the Guid-keyed wrappers, ids are strings and pass
 * through Uri.EscapeDataString before being appended.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;

	public class Settings
	{
		private readonly RestClient client;
		private readonly String path;
		internal Settings(RestClient client, String parent)
		{
			this.client = client;
			path = parent + "/settings";
		}
		public Setting Get(String id)
		{
			// Escaping keeps the key as one path segment, so 'a/b c' is sent as 'a%2Fb%20c'; a
			// null id throws ArgumentNullException there.
			return client.Get<Setting>(this.path + "/" + Uri.EscapeDataString(id));
		}
		public IEnumerable<Setting> List()
		{
			return client.List<Setting>(path);
		}
		public IEnumerable<Setting> List(IDictionary<String, Object> parameters)
		{
			return client.List<Setting>(this.client.ConstructPath(path, parameters));
		}
		public Setting Patch(Setting data, HashSet<String> changes)
		{
			// Uses data.ID, so the same escaping applies.
			return Patch(data.ID, data, changes);
		}
		public Setting Patch(String id, Setting data, HashSet<String> changes)
		{
			return this.client.Patch<Setting>(this.path + "/" + Uri.EscapeDataString(id), data, changes.ToArray());
		}
		public void Delete(String id)
		{
			this.client.Delete(this.path + "/" + Uri.EscapeDataString(id));
		}
	}
}
