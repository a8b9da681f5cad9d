using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Allows to get information about user collection user members.
	/// </summary>
	public class UserCollectionMembers
	{
		private readonly RestClient Client;

		private readonly string Path;

		internal UserCollectionMembers(RestClient client, string path)
		{
			Client = client;
			Path = path + "/members";
		}

		public void Add(User device)
		{
			Client.Add<User>(Path + "/add", device);
		}

		/// <summary>
		/// Query user information.
		/// </summary>
		/// <returns>User.</returns>
		/// <param name="id">Id.</param>
		public User Get(Guid id)
		{
			return Client.Get<User>(Path + "/members/" + id.ToString());
		}

		/// <summary>
		/// Query user information.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<User> List()
		{
			return Client.List<User>(Path);
		}

		/// <summary>
		/// Query user information.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<User> List(IDictionary<string, object> parameters)
		{
			return Client.List<User>(Client.ConstructPath(Path, parameters));
		}

		public void Remove(User device)
		{
			Client.Remove<User>(Path + "/remove", device);
		}
	}
}
