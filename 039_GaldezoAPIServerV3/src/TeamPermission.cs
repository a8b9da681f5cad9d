/*
 * Client-side record pairing an identity with a team privilege, keyed by a string id, that can
 * patch or delete itself through the client and path it inherits from its base entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.TeamPermission, object>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a team permission.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.TeamPermission")]
	public class TeamPermission : Entity<string>
	{
		[RestProperty]
		public TeamPrivilege Privilege { get; set; }

		[RestProperty]
		public Identity Identity { get; set; }

		#region Constructor(s)

		public TeamPermission()
			: base()
		{
		}

		public TeamPermission(String id)
			: base(id)
		{
		}

		#endregion   

		#region Public Methods

		public TeamPermission Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public TeamPermission Patch(TeamPermission data, HashSet<string> changes)
		{
			// Sends only the named changed properties to this permission's path plus /patch and
			// returns the permission the client gives back.
			return client.Patch<TeamPermission>(path + "/patch", data, changes.ToArray());
		}

		/// <summary>
		/// Deletes this team permission.
		/// </summary>
		public void Delete()
		{
			client.Delete(path);
		}

		#endregion

	
	}
}
