using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Client-side category entity whose RestProperty members are the fields exchanged with the
	/// server. Its navigation properties and instance operations reuse the inherited client and
	/// path, so they act on the server resource at this instance's path.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Category")]
	public class Category : Entity<Guid>
	{
		// Query keys Get-GaldezoCategory (080) lists categories by.
		public const string API_SUMMARY_SORTORDER = "search";
		public const string API_SUMMARY_NAME = "name";

		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public string Description { get; set; }

		[RestProperty]
		public string Color { get; set; }

		[RestProperty]
		public Content Icon { get; set; }
		
		/// <summary>
		/// Assigned Tag Entities
		/// </summary>
		public TagEntities Entities 
		{ 
			get {
				// A new TagEntities is built on each read, so nothing is cached between accesses.
				return new TagEntities(client, path);
			}
		}

		public Events AuditingEvents { get { return new Events(client, path, EventKind.Auditing); } }

		public Category() { }

		public Category(Guid id) : base(id) { }

		public Category Patch(HashSet<string> changes)
		{
			// Sends this instance's own values to path + "/patch", with the change set passed to
			// the client as an array of property names.
			return Patch(this, changes);
		}

		public Category Patch(Category data, HashSet<string> changes)
		{
			return client.Patch<Category>(path + "/patch", data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}
	
}
