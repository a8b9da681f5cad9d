using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Allows to get information about users.
	/// </summary>
	public class Users
	{
		private readonly RestClient Client;

		private readonly string Path;

		internal Users(RestClient client, string path)
		{
			Client = client;
			Path = path + "/users";
		}

		/// <summary>
		/// Creates a user.
		/// </summary>
		public User Create(User data)
		{
			return Client.Create<User>(Path, data);
		}

		/// <summary>
		/// Query user information.
		/// </summary>
		/// <returns>User.</returns>
		/// <param name="id">Id.</param>
		public User Get(string id)
		{
			return Client.Get<User>(Path + "/user/" + Uri.EscapeDataString(id));
		}

		/// <summary>
		/// Query user information.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<User> List()
		{
			return Client.List<User>(Path + "/list");
		}

		/// <summary>
		/// Query user information.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<User> List(IDictionary<string, object> parameters)
		{
			return Client.List<User>(Client.ConstructPath(Path + "/list", parameters));
		}

		/// <summary>
		/// Resets the workspace for the specified user.
		/// </summary>
		public void ResetWorkspace(bool items, bool settings, string id)
		{
			Client.Action(Path + "/user/" + Uri.EscapeDataString(id) + "/workspace/reset",
			new Dictionary<string, object>
			{
				{ "items", items },
				{ "settings", settings }
			});
		}
	}
}
