/*
 * Models permissions that tie an identity and an access policy to a source entity, and wraps the
 * "/permissions" collection beneath a parent path. IDs are strings, so each id placed in a URL
 * goes through Uri.EscapeDataString. Lookups and listings use the "@entry(...)", "@all" and
 * "@list" forms rather than a bare item path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.EntityPermission")]
	public class EntityPermission : Entity<string>
	{
		[RestProperty]
		public Identity Identity { get; set; }

		[RestProperty]
		public EntityRef Source { get; protected set; }

		[RestProperty]
		public AccessPolicy Policy { get; set; }

		public EntityPermission()
		{}

		public EntityPermission(string id)
		:base(id)
		{}

		public EntityPermission Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public EntityPermission Patch(EntityPermission data, HashSet<string> changes)
		{
			// The entity-level patch targets this permission's "/attributes/rest" sub-path, unlike
			// the collection's Patch, which targets the item path directly.
			return client.Patch<EntityPermission>(path + "/attributes/rest", data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}

	public class EntityPermissions
	{
		readonly RestClient client;
		readonly string path;

		internal EntityPermissions(RestClient client, string path)
		{
			this.client = client;
			this.path = path + "/permissions";
		}

		public EntityPermission Create(EntityPermission data)
		{
			return client.Create<EntityPermission>(path, data);
		}

		public EntityPermission Get(string id)
		{
			// Escaping keeps reserved characters inside the parentheses, so an id of "a/b" becomes
			// "@entry(a%2Fb)".
			return client.Get<EntityPermission>(path + "/@entry(" + Uri.EscapeDataString(id) + ")");
		}

		public IEnumerable<EntityPermission> List()
		{
			return client.List<EntityPermission>(path + "/@all");
		}

		public IEnumerable<EntityPermission> List(IDictionary<string, object> parameters)
		{
			return client.List<EntityPermission>(client.ConstructPath(path + "/@list", parameters));
		}

		public EntityPermission Patch(EntityPermission data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public EntityPermission Patch(string id, EntityPermission data, HashSet<string> changes)
		{
			return client.Patch<EntityPermission>(path + "/" + Uri.EscapeDataString(id), data, changes.ToArray());
		}

		public void Delete(string id)
		{
			client.Delete(path + "/" + Uri.EscapeDataString(id));
		}
	}
}
