using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.VariableDynamic, object>>;
using LSort = System.Collections.Generic.IDictionary<System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.VariableDynamic, object>>, bool>;
using LFilter = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.VariableDynamic, bool>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a dynamic variable.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.VariableDynamic")]
	public class VariableDynamic : Variable
	{
		/// <summary>
		/// Reference of entity the variable is linked to.
		/// </summary>
		[RestProperty]
		public Entity<Guid> Link { get; set; }

		/// <summary>
		/// Path of the property this variable is linked to
		/// </summary>
		[RestProperty]
		public string Path { get; set; }

		#region Constructor(s)

		public VariableDynamic() : base()
		{
		}

		public VariableDynamic(string id) : base(id)
		{
		}

		#endregion
	}
}
