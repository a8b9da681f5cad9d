using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.IO;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Allows to get information about user collections.
	/// </summary>
	public class UserCollections
	{
		private readonly RestClient Client;

		private readonly string Path;

		internal UserCollections(RestClient client, string path)
		{
			Client = client;
			Path = path + "/collections";
		}

		/// <summary>
		/// Creates a user collection.
		/// </summary>
		public UserCollection Create(UserCollection data)
		{
			return Client.Create<UserCollection>(Path, data);
		}

		/// <summary>
		/// Query user collection information.
		/// </summary>
		/// <returns>UserCollection.</returns>
		/// <param name="id">Id.</param>
		public UserCollection Get(Guid id)
		{
			return Client.Get<UserCollection>(Path + "/collections/" + id.ToString());
		}

		/// <summary>
		/// Query user collection information.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<UserCollection> List()
		{
			return Client.List<UserCollection>(Path);
		}

		/// <summary>
		/// Query user collection information.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<UserCollection> List(IDictionary<string, object> parameters)
		{
			return Client.List<UserCollection>(Client.ConstructPath(Path, parameters));
		}

		/// <summary>
		/// Updates a user collection.
		/// </summary>
		public UserCollection Patch(UserCollection data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		/// <summary>
		/// Updates a user collection.
		/// </summary>
		public UserCollection Patch(Guid id, UserCollection data, HashSet<string> changes)
		{
			return Client.Patch<UserCollection>(Path + "/collections/" + id.ToString(), data, changes.ToArray());
		}

		/// <summary>
		/// Deletes a user collection.
		/// </summary>
		public void Delete(Guid id)
		{
			Client.Delete(Path + "/collections/" + id.ToString());
		}
	}
}
