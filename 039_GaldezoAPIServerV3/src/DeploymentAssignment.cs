/*
 * Deployment assignment entity keyed by a string rather than a Guid, pairing an identity with a
 * package entitlement stage. Patch posts to path + "/patch" and Delete to the path itself.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.DeploymentAssignment")]
	public class DeploymentAssignment : Entity<string>
	{
		[RestProperty]
		public PackageEntitlementStage Stage { get; set; }

		[RestProperty]
		public Identity Identity { get; set; }

		public DeploymentAssignment() { }

		public DeploymentAssignment(string id) : base(id) { }
		
		public DeploymentAssignment Patch(HashSet<string> changes)
		{
			// Patches with this instance's own values.
			return Patch(this, changes);
		}

		public DeploymentAssignment Patch(DeploymentAssignment data, HashSet<string> changes)
		{
			return client.Patch<DeploymentAssignment>(path + "/patch", data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}
}
