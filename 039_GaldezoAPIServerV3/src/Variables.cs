using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.IO;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Variable, object>>;
using LSort = System.Collections.Generic.IDictionary<System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Variable, object>>, bool>;
using LFilter = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Variable, bool>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Allows to get information about variables.
	/// </summary>
	public class Variables
	{
		private readonly RestClient Client;

		private readonly string Path;

		internal Variables(RestClient client, string path)
		{
			Client = client;
			Path = path + "/variables";
		}

		/// <summary>
		/// Creates a variable.
		/// </summary>
		public Variable Create(Variable data)
		{
			return Client.Create<Variable>(Path + "/create", data);
		}

		/// <summary>
		/// Query variable information.
		/// </summary>
		/// <returns>Variable.</returns>
		/// <param name="id">Id.</param>
		public Variable Get(string id)
		{
			return Client.Get<Variable>(Path + "/variables/" + Uri.EscapeDataString(id) + "/info");
		}

		/// <summary>
		/// Query variable information.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<Variable> List()
		{
			return Client.List<Variable>(Path + "/list");
		}

		/// <summary>
		/// Query variable information.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<Variable> List(IDictionary<string, object> parameters)
		{
			return Client.List<Variable>(Client.ConstructPath(Path + "/list", parameters));
		}

		/// <summary>
		/// Updates a variable.
		/// </summary>
		public Variable Patch(Variable data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		/// <summary>
		/// Updates a variable.
		/// </summary>
		public Variable Patch(string id, Variable data, HashSet<string> changes)
		{
			return Client.Patch<Variable>(Path + "/variables/" + Uri.EscapeDataString(id) + "/patch", data, changes.ToArray());
		}


		/// <summary>
		/// Deletes a variable.
		/// </summary>
		public void Delete(string id)
		{
			Client.Delete(Path + "/variables/" + Uri.EscapeDataString(id));
		}
	}
}
