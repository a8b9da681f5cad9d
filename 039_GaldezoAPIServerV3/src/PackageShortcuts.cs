/*
 * Wraps the "/shortcuts" collection under a package path, with create, get, list, patch and delete
 * for PackageShortcut entities keyed by string id. All calls go through the shared RestClient, and
 * each id is escaped with Uri.EscapeDataString before it is added to the path.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	public class PackageShortcuts
	{
		readonly RestClient client;
		readonly string path;

		internal PackageShortcuts(RestClient client, string path)
		{
			this.client = client;
			this.path = path + "/shortcuts";
		}

		public global::Galdezo.API.Server.V3.PackageShortcut Create(global::Galdezo.API.Server.V3.PackageShortcut data)
		{
			return client.Create<global::Galdezo.API.Server.V3.PackageShortcut>(path, data);
		}

		public global::Galdezo.API.Server.V3.PackageShortcut Get(string id)
		{
			return client.Get<global::Galdezo.API.Server.V3.PackageShortcut>(path + "/" + Uri.EscapeDataString(id));
		}

		public IEnumerable<global::Galdezo.API.Server.V3.PackageShortcut> List()
		{
			return client.List<global::Galdezo.API.Server.V3.PackageShortcut>(path);
		}

		public IEnumerable<global::Galdezo.API.Server.V3.PackageShortcut> List(IDictionary<string, object> parameters)
		{
			return client.List<global::Galdezo.API.Server.V3.PackageShortcut>(client.ConstructPath(path, parameters));
		}

		public global::Galdezo.API.Server.V3.PackageShortcut Patch(global::Galdezo.API.Server.V3.PackageShortcut data, HashSet<string> changes)
		{
			// Uses the ID carried by data, so data must already have its ID set.
			return Patch(data.ID, data, changes);
		}

		public global::Galdezo.API.Server.V3.PackageShortcut Patch(string id, global::Galdezo.API.Server.V3.PackageShortcut data, HashSet<string> changes)
		{
			// Patches go to the item's "/attributes/rest" sub-path, while Get and Delete use the
			// bare item path. changes must not be null, because ToArray is called on it.
			return client.Patch<global::Galdezo.API.Server.V3.PackageShortcut>(path + "/" + Uri.EscapeDataString(id) + "/attributes/rest", data, changes.ToArray());
		}

		public void Delete(string id)
		{
			client.Delete(path + "/" + Uri.EscapeDataString(id));
		}
	}
}
