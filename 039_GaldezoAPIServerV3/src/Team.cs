/*
 * Client-side team entity whose marked properties travel over REST. Helper properties open
 * package, permission and auditing-event sub-resources under the team's own path, and methods
 * patch or delete the team through the client and path it inherits from its base entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Team, object>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a team.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Team")]
	public class Team : Entity<Guid>
	{
		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public string Description { get; set; }

		[RestProperty]
		public Content Icon { get; set; }

		/// <summary>
		/// Each read builds a fresh wrapper bound to this team's client and path, so nothing is
		/// cached between calls.
		/// </summary>
		public PersonalPackages Packages { get { return new PersonalPackages(client, path); } }

		public TeamPermissions Permissions { get { return new TeamPermissions(client, path); } }

		public Events AuditingEvents { get { return new Events(client, path, EventKind.Auditing); } }

		#region Constructor(s)

		public Team()
			: base()
		{
		}

		public Team(Guid id)
			: base(id)
		{
		}

		#endregion   

		#region Public Methods

		public Team Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public Team Patch(Team data, HashSet<string> changes)
		{
			// Only the property names listed in changes go to the client, posted to this team's
			// path plus /patch, and the client's returned Team is the result.
			return client.Patch<Team>(path + "/patch", data, changes.ToArray());
		}

		/// <summary>
		/// Deletes this team.
		/// </summary>
		public void Delete()
		{
			client.Delete(path);
		}

		#endregion
	}
}
