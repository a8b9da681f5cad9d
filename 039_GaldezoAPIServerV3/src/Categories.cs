/*
 * Wraps the categories endpoints of a RestClient. The constructor appends "/categories" to the
 * given base URI, and each method builds an item or action path from that base and passes it to
 * the matching client call. The Patch overloads turn the change set into an array of property
 * names for the client.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	public class Categories
	{
		readonly RestClient client;
		readonly string baseURI;

		internal Categories(RestClient client, string baseURI)
		{
			this.client = client;
			// Example: a base of "/api" gives "/api/categories", so Get for an id calls
			// "/api/categories/{id}/get".
			this.baseURI = baseURI + "/categories";
		}

		public Category Create(Category data)
		{
			return client.Create<Category>(baseURI + "/create", data);
		}

		public Category Get(Guid id)
		{
			return client.Get<Category>(baseURI + "/" + id.ToString() + "/get");
		}

		public IEnumerable<Category> List()
		{
			return client.List<Category>(baseURI + "/list");
		}

		public IEnumerable<Category> List(IDictionary<string, object> parameters)
		{
			return client.List<Category>(client.ConstructPath(baseURI + "/list", parameters));
		}

		public Category Patch(Category data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public Category Patch(Guid id, Category data, HashSet<string> changes)
		{
			return client.Patch<Category>(baseURI + "/" + id.ToString() + "/patch", data, changes.ToArray());
		}

		public void Delete(Guid id)
		{
			client.Delete(baseURI + "/" + id.ToString());
		}
	}
}
