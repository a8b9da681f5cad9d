/*
 * Collection wrapper for condition sets whose route segment is "/conditions", not the class name.
 * Create posts to the base itself. Get, Patch and Delete all address "{base}/{id}" with no action
 * suffix, unlike Categories.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	public class ConditionSets
	{
		readonly RestClient client;
		readonly string baseURI;

		internal ConditionSets(RestClient client, string baseURI)
		{
			this.client = client;
			// Example: a base of "/api" gives "/api/conditions", so Delete for an id calls
			// "/api/conditions/{id}".
			this.baseURI = baseURI + "/conditions";
		}

		public ConditionSet Create(ConditionSet data)
		{
			return client.Create<ConditionSet>(baseURI, data);
		}

		public ConditionSet Get(Guid id)
		{
			return client.Get<ConditionSet>(baseURI + "/" + id.ToString());
		}

		public IEnumerable<ConditionSet> List()
		{
			return client.List<ConditionSet>(baseURI);
		}

		public IEnumerable<ConditionSet> List(IDictionary<string, object> parameters)
		{
			return client.List<ConditionSet>(client.ConstructPath(baseURI, parameters));
		}

		public ConditionSet Patch(ConditionSet data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public ConditionSet Patch(Guid id, ConditionSet data, HashSet<string> changes)
		{
			return client.Patch<ConditionSet>(baseURI + "/" + id.ToString(), data, changes.ToArray());
		}

		public void Delete(Guid id)
		{
			client.Delete(baseURI + "/" + id.ToString());
		}
	}
}
