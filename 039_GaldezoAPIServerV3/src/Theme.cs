using System;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;


namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a theme.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Theme")]
	public class Theme : Entity<string>
	{
		/// <summary>
		/// Name of the theme.
		/// </summary>
		[RestProperty]
		public string Name { get; protected set; }

		[RestProperty]
		public string[] Stylesheets { get; protected set; }

		#region Constructor(s)

		internal Theme()
			: base()
		{
		}

		#endregion
	}
}
