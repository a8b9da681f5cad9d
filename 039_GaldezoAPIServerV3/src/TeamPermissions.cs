using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Allows to get information about team permissions.
	/// </summary>
	public class TeamPermissions
	{
		private readonly RestClient Client;

		private readonly string Path;

		internal TeamPermissions(RestClient client, string path)
		{
			Client = client;
			Path = path + "/team/permissions";
		}

		/// <summary>
		/// Assigns a team permission.
		/// </summary>
		public TeamPermission Create(TeamPermission data)
		{
			return Client.Create<TeamPermission>(Path + "/assign", data);
		}

		/// <summary>
		/// Query information about a team permission.
		/// </summary>
		/// <returns>TeamPermission.</returns>
		/// <param name="id">Id.</param>
		public TeamPermission Get(string id)
		{
			return Client.Get<TeamPermission>(Path + "/permissions/" + Uri.EscapeDataString(id) + "/info");
		}

		/// <summary>
		/// Query information about team permissions.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<TeamPermission> List()
		{
			return Client.List<TeamPermission>(Path + "/list");
		}

		public IEnumerable<TeamPermission> List(IDictionary<string, object> parameters)
		{
			return Client.List<TeamPermission>(Client.ConstructPath(Path + "/list", parameters));
		}

		/// <summary>
		/// Updates a team permissions.
		/// </summary>
		public TeamPermission Patch(TeamPermission data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		/// <summary>
		/// Updates a team permissions.
		/// </summary>
		public TeamPermission Patch(string id, TeamPermission data, HashSet<string> changes)
		{
			return Client.Patch<TeamPermission>(Path + "/" + Uri.EscapeDataString(id), data, changes.ToArray());
		}

		/// <summary>
		/// Unassigns a team permissions.
		/// </summary>
		public void Delete(string id)
		{
			Client.Delete(Path + "/" + Uri.EscapeDataString(id));
		}
	}
}
