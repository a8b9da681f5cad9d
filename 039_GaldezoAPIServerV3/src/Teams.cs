using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Allows to get information about teams.
	/// </summary>
	public class Teams
	{
		private readonly RestClient Client;

		private readonly string Path;

		internal Teams(RestClient client, string path)
		{
			Client = client;
			Path = path + "/teams";
		}

		/// <summary>
		/// Creates a team.
		/// </summary>
		public Team Create(Team data)
		{
			return Client.Create<Team>(Path + "/create", data);
		}

		/// <summary>
		/// Query information about specified team.
		/// </summary>
		/// <returns>Team.</returns>
		/// <param name="id">Id.</param>
		public Team Get(Guid id)
		{
			return Client.Get<Team>(Path + "/teams/" + id.ToString() + "/info");
		}

		/// <summary>
		/// Query information about teams.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<Team> List()
		{
			return Client.List<Team>(Path + "/list");
		}

		public IEnumerable<Team> List(IDictionary<string, object> parameters)
		{
			return Client.List<Team>(Client.ConstructPath(Path + "/list", parameters));
		}


		/// <summary>
		/// Updates a team.
		/// </summary>
		public Team Patch(Team data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		/// <summary>
		/// Updates a team.
		/// </summary>
		public Team Patch(Guid id, Team data, HashSet<string> changes)
		{
			return Client.Patch<Team>(Path + "/teams/" + id.ToString() + "/patch", data, changes.ToArray());
		}
	

		/// <summary>
		/// Deletes a team.
		/// </summary>
		public void Delete(Guid id)
		{
			Client.Delete(Path + "/teams/" + id.ToString());
		}
	}
}
