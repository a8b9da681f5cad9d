/*
 * Models a package snapshot and the "/snapshots" collection that creates, fetches, lists, updates
 * and deletes snapshots by Guid. A snapshot exposes its attributes, variables, shortcuts, action
 * sets and filters as wrappers built fresh over its own path on each access. Publish, archive and
 * clone run as named actions. Neither Patch uses a REST patch: both send only Name and Description
 * to the "@update" action and then fetch the snapshot again, so the returned object reflects what
 * the server stored.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.PackageSnapshot")]
	public class PackageSnapshot : Entity<Guid>
	{
		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public PackageSnapshotType Type { get; protected set; }

		[RestProperty]
		public string Description { get; set; }

		[RestProperty]
		public DateTime CreatedAt { get; protected set; }

		[RestProperty]
		public IdentityRef CreatedByRef { get; protected set; }

		[RestProperty]
		public DateTime? ModifiedAt { get; protected set; }

		[RestProperty]
		public IdentityRef ModifiedByRef { get; protected set; }

		public EntityAttributes Attributes => new EntityAttributes(client, path);

		public Variables Variables => new Variables(client, path);

		public PackageShortcuts Shortcuts => new PackageShortcuts(client, path);

		/// <summary>
		/// Each read issues a request through a new EntityFilters. Assigning null deletes the
		/// filters. Any other value replaces the existing ones, because Set is called with replace
		/// true.
		/// </summary>
		public EntityFilter Filters
		{
			get { return new EntityFilters(client, path).Get(); }
			set
			{
				if (value == null)
				{
					new EntityFilters(client, path).Delete();

					return;
				}

				new EntityFilters(client, path).Set(value, true);
			}
		}

		public ActionSets ActionSets => new ActionSets(client, path);

		public PackageSnapshot()
		{}

		public PackageSnapshot(PackageSnapshotType type)
		{
			Type = PackageSnapshotType.Development;
		}

		public PackageSnapshot(Guid id)
		:base(id)
		{}

		public EntityFilter Set(EntityFilter entityFilter, HashSet<string> changes, bool replace = false)
		{
			// Passes replace through, so its default of false differs from the Filters setter,
			// which always replaces.
			return new EntityFilters(client, path).Set(entityFilter, replace);
		}

		public PackageSnapshot Publish(PackageEntitlementStage stage, string name = null, string description = null)
		{
			// name and description are added even when null, so the action always receives all
			// three keys.
			return client.Action<PackageSnapshot>($"{path}/@publish", new Dictionary<string, object> { { "stage", stage }, { "name", name }, { "description", description } });
		}

		public PackageSnapshot Archive()
		{
			return client.Action<PackageSnapshot>($"{path}/@archive");
		}

		public Package Clone(string name, PackageEntitlementStage publish = PackageEntitlementStage.Development)
		{
			return client.Action<Package>($"{path}/@clone", new Dictionary<string, object> { { "publish", publish }, { "name", name } });
		}

		public PackageSnapshot Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public PackageSnapshot Patch(PackageSnapshot data, HashSet<string> changes)
		{
			// Only Name and Description are mapped, and any other names in changes are dropped.
			// Lookup uses the set's own comparer, so with a default HashSet "name" would not
			// match. For example, changes {"Name"} gives arguments {name: data.Name}, and an empty
			// set still calls @update with no arguments.
			var arguments = new Dictionary<string, object>();

			if (changes.Contains("Name"))
				arguments["name"] = data.Name;

			if (changes.Contains("Description"))
				arguments["description"] = data.Description;

			client.Action($"{path}/@update", arguments);

			// The update action's reply is not used; a second request reads back the stored
			// snapshot.
			return client.Get<PackageSnapshot>(path);
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}

	public class PackageSnapshots
	{
		readonly RestClient client;
		readonly string path;

		internal PackageSnapshots(RestClient client, string path)
		{
			this.client = client;
			this.path = path + "/snapshots";
		}

		public PackageSnapshot Create(PackageSnapshot data)
		{
			return client.Create<PackageSnapshot>(path, data);
		}

		public PackageSnapshot Get(Guid id)
		{
			return client.Get<PackageSnapshot>(path + "/" + id);
		}

		public IEnumerable<PackageSnapshot> List()
		{
			return client.List<PackageSnapshot>(path);
		}

		public IEnumerable<PackageSnapshot> List(IDictionary<string, object> parameters)
		{
			return client.List<PackageSnapshot>(client.ConstructPath(path, parameters));
		}

		public PackageSnapshot Patch(PackageSnapshot data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public PackageSnapshot Patch(Guid id, PackageSnapshot data, HashSet<string> changes)
		{
			var arguments = new Dictionary<string, object>();

			if (changes.Contains("Name"))
				arguments["name"] = data.Name;

			if (changes.Contains("Description"))
				arguments["description"] = data.Description;

			client.Action(path + "/" + id + "/@update", arguments);

			return Get(id);
		}

		public void Delete(Guid id)
		{
			client.Delete(path + "/" + id);
		}
	}
}
