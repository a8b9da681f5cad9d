/*
 * Collection wrapper for deployment assignments under "/assignments". Because ids are strings,
 * every id is passed through Uri.EscapeDataString before it is placed in a path.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	public class DeploymentAssignments
	{
		readonly RestClient client;
		readonly string baseURI;

		internal DeploymentAssignments(RestClient client, string baseURI)
		{
			this.client = client;
			this.baseURI = baseURI + "/assignments";
		}

		public DeploymentAssignment Create(DeploymentAssignment data)
		{
			return client.Create<DeploymentAssignment>(baseURI + "/create", data);
		}

		public DeploymentAssignment Get(string id)
		{
			// Escaping keeps characters such as "/" or "?" in an id from splitting the path; for
			// example, "a/b" becomes "a%2Fb". A null id makes EscapeDataString throw
			// ArgumentNullException.
			return client.Get<DeploymentAssignment>(baseURI + "/" + Uri.EscapeDataString(id) + "/get");
		}

		public IEnumerable<DeploymentAssignment> List()
		{
			return client.List<DeploymentAssignment>(baseURI + "/list");
		}

		public IEnumerable<DeploymentAssignment> List(IDictionary<string, object> parameters)
		{
			return client.List<DeploymentAssignment>(client.ConstructPath(baseURI + "/list", parameters));
		}

		public DeploymentAssignment Patch(DeploymentAssignment data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public DeploymentAssignment Patch(string id, DeploymentAssignment data, HashSet<string> changes)
		{
			// Patch uses the escaped "{id}" path without the "/patch" suffix that
			// DeploymentAssignment.Patch adds.
			return client.Patch<DeploymentAssignment>(baseURI + "/" + Uri.EscapeDataString(id), data, changes.ToArray());
		}

		public void Delete(string id)
		{
			client.Delete(baseURI + "/" + Uri.EscapeDataString(id));
		}
	}
}
