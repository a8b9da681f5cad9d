/*
 * Models personal packages, with path and URI variants as subclasses, and the "/personal"
 * collection that manages them. The collection reaches entries through "@create()", "@entry(id)",
 * "@all", "@list" and "{id}/@update". A PersonalPackage instance instead patches its own
 * "/attributes/rest" sub-path and deletes its own path, using the client and path from its Entity
 * base.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.PersonalPackage")]
	public class PersonalPackage : Entity<Guid>
	{
		[RestProperty]
		public Content Icon { get; set; }

		[RestProperty]
		public PersonalPackageType Type { get; protected set; }

		[RestProperty]
		public string Name { get; set; }

		internal PersonalPackage()
		{}

		/// <summary>
		/// This constructor is protected, so only subclasses can build an instance for a known id.
		/// The parameterless constructor is internal and can be called only within this assembly.
		/// </summary>
		protected PersonalPackage(Guid id)
		:base(id)
		{}

		public PersonalPackage Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public PersonalPackage Patch(PersonalPackage data, HashSet<string> changes)
		{
			return client.Patch<PersonalPackage>(path + "/attributes/rest", data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}

	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.PersonalPackagePath")]
	public class PersonalPackagePath : PersonalPackage
	{
		[RestProperty]
		public string Path { get; set; }

		[RestProperty]
		public string Directory { get; set; }

		[RestProperty]
		public ProcessDisplayType Display { get; set; }

		public PersonalPackagePath()
		{}

		public PersonalPackagePath(Guid id)
		:base(id)
		{}
	}

	public class PersonalPackages
	{
		readonly RestClient client;
		readonly string path;

		internal PersonalPackages(RestClient client, string path)
		{
			this.client = client;
			this.path = path + "/personal";
		}

		public PersonalPackage Create(PersonalPackage data)
		{
			return client.Create<PersonalPackage>(path + "/@create()", data);
		}

		public PersonalPackage Get(Guid id)
		{
			// A Guid needs no escaping, so it goes into the parentheses as it is.
			return client.Get<PersonalPackage>(path + "/@entry(" + id + ")");
		}

		public IEnumerable<PersonalPackage> List()
		{
			return client.List<PersonalPackage>(path + "/@all");
		}

		public IEnumerable<PersonalPackage> List(IDictionary<string, object> parameters)
		{
			return client.List<PersonalPackage>(client.ConstructPath(path  + "/@list", parameters));
		}

		public PersonalPackage Patch(PersonalPackage data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public PersonalPackage Patch(Guid id, PersonalPackage data, HashSet<string> changes)
		{
			// The collection patches through the "@update" action under the item path, a different
			// endpoint from the instance Patch above. changes must not be null.
			return client.Patch<PersonalPackage>(path + "/" + id + "/@update", data, changes.ToArray());
		}

		public void Delete(Guid id)
		{
			client.Delete(path + "/" + id);
		}
	}

	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.PersonalPackageUri")]
	public class PersonalPackageUri : PersonalPackage
	{
		[RestProperty]
		public Uri URI { get; set; }

		[RestProperty]
		public BrowserType Browser { get; set; }

		public PersonalPackageUri()
		{}

		public PersonalPackageUri(Guid id)
		:base(id)
		{}
	}
}
