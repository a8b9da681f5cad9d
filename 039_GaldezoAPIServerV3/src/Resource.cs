/*
 * Models resources that have string ids, each with a name, type, state and version, and the
 * "/resources" collection that reads and lists them. Creating a package from a resource is a
 * form-encoded action that returns a Task. It can be started from a Resource instance via
 * "{path}/@create", or from the collection via "@create({id})" without first fetching the
 * resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	[RestResource]
	public class ResourceVersion
	{
		[RestProperty]
		public string ID { get; protected set; }

		[RestProperty]
		public string Name { get; protected set; }

		[RestProperty(Nullable = true)]
		public DateTime? Created { get; protected set; }

		internal ResourceVersion()
		{}
	}

	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Resource")]
	public class Resource : Entity<string>
	{
		[RestProperty]
		public string Name { get; protected set; }

		[RestProperty]
		public string Type { get; protected set; }

		[RestProperty]
		public ResourceState State { get; protected set; }

		[RestProperty]
		public ResourceVersion Version { get; protected set; }

		internal Resource()
		{}

		public Resource Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public Resource Patch(Resource data, HashSet<string> changes)
		{
			return client.Patch<Resource>(path, data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}

		public Task Create(string name = null, bool update = false, ConnectorPackageType type = ConnectorPackageType.Default, PackageEntitlementStage publish = PackageEntitlementStage.Development, bool ignoreMissingDependencies = false)
		{
			// All five arguments are always sent, defaults included, and the body is sent as
			// application/x-www-form-urlencoded.
			return client.Action<Task>($"{path}/@create", new Dictionary<string, object> { { "name", name }, { "type", type }, { "update", update }, { "publish", publish }, { "ignoreMissingDependencies", ignoreMissingDependencies } }, "application/x-www-form-urlencoded");
		}
	}

	public class Resources
	{
		readonly RestClient client;
		readonly string path;

		internal Resources(RestClient client, string path)
		{
			this.client = client;
			this.path = path + "/resources";
		}

		public Resource Get(string id)
		{
			// The id is escaped, so "a b" becomes "a%20b" and ids with spaces or slashes stay one
			// path segment.
			return client.Get<Resource>(path + "/" + Uri.EscapeDataString(id));
		}

		public IEnumerable<Resource> List()
		{
			return client.List<Resource>(path + "/@all");
		}

		public IEnumerable<Resource> List(IDictionary<string, object> parameters)
		{
			return client.List<Resource>(client.ConstructPath(path + "/@list", parameters));
		}

		public Task Create(string id, string name = null, bool update = false, ConnectorPackageType type = ConnectorPackageType.Default, PackageEntitlementStage publish = PackageEntitlementStage.Development, bool ignoreMissingDependencies = false)
		{
			// Escaping turns an id of "a/b" into "a%2Fb", so it stays inside the "@create(...)"
			// segment.
			return client.Action<Task>($"{path}/@create({Uri.EscapeDataString(id)})", new Dictionary<string, object> { { "name", name }, { "type", type }, { "update", update }, { "publish", publish }, { "ignoreMissingDependencies", ignoreMissingDependencies } }, "application/x-www-form-urlencoded");
		}
	}
}
