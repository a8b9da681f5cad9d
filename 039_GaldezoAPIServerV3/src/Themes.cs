using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;
using System.IO;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Theme, object>>;
using LSort = System.Collections.Generic.IDictionary<System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Theme, object>>, bool>;
using LFilter = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Theme, bool>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Allows to get information about themes.
	/// </summary>
	public class Themes
	{
		private readonly RestClient Client;

		private readonly string Path;

		internal Themes(RestClient client, string path)
		{
			Client = client;
			Path = path + "/themes";
		}

		/// <summary>
		/// Query information about specified theme.
		/// </summary>
		/// <returns>Theme.</returns>
		/// <param name="id">Id.</param>
		public Theme Get(string id)
		{
			return Client.Get<Theme>(Path + "/theme/" + Uri.EscapeDataString(id));
		}

		/// <summary>
		/// Query information about themes.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<Theme> List()
		{
			return Client.List<Theme>(Path);
		}

		/// <summary>
		/// Query information about themes.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<Theme> List(IDictionary<string, object> parameters)
		{
			return Client.List<Theme>(Client.ConstructPath(Path, parameters));
		}
	}
}
