/*
 * Collection wrapper for deployment actions under "/deploymentActions". It uses explicit action
 * suffixes ("/create", "/list", "{id}/get" and "{id}/patch"), while Delete uses the bare "{id}"
 * path. Move lets callers reorder an action by id without loading it first.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	public class DeploymentActions
	{
		readonly RestClient client;
		readonly string baseURI;

		internal DeploymentActions(RestClient client, string baseURI)
		{
			this.client = client;
			this.baseURI = baseURI + "/deploymentActions";
		}

		public DeploymentAction Create(DeploymentAction data)
		{
			return client.Create<DeploymentAction>(baseURI + "/create", data);
		}

		public DeploymentAction Get(Guid id)
		{
			return client.Get<DeploymentAction>(baseURI + "/" + id.ToString() + "/get");
		}

		public IEnumerable<DeploymentAction> List()
		{
			return client.List<DeploymentAction>(baseURI + "/list");
		}

		public IEnumerable<DeploymentAction> List(IDictionary<string, object> parameters)
		{
			// ConstructPath combines the parameters with the "/list" path before the list call.
			return client.List<DeploymentAction>(client.ConstructPath(baseURI + "/list", parameters));
		}

		public DeploymentAction Patch(DeploymentAction data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public DeploymentAction Patch(Guid id, DeploymentAction data, HashSet<string> changes)
		{
			return client.Patch<DeploymentAction>(baseURI + "/" + id.ToString() + "/patch", data, changes.ToArray());
		}

		public void Delete(Guid id)
		{
			client.Delete(baseURI + "/" + id.ToString());
		}

		public void Move(Guid id, int position)
		{
			// Sends the same request as DeploymentAction.Move, built from an id instead of from an
			// entity's path.
			client.Action(baseURI + "/" + id.ToString() + "/move", new Dictionary<string, object>() { { "position", position } });
		}
	}
}
