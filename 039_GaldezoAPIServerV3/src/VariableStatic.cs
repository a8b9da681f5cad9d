/*
 * Static variable: a Variable whose content is a fixed string Value carried over REST. It takes id
 * handling, type, sensitivity, patching and deletion from Variable.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.VariableStatic, object>>;
using LSort = System.Collections.Generic.IDictionary<System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.VariableStatic, object>>, bool>;
using LFilter = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.VariableStatic, bool>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a static variable.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.VariableStatic")]
	public class VariableStatic : Variable
	{
		/// <summary>
		/// Value of the variable.
		/// </summary>
		[RestProperty]
		public string Value { get; set; }

        #region Constructor(s)

        public VariableStatic() : base()
		{
		}

		/// <summary>
		/// The id goes to Variable's string-id constructor, and Variable's ID is sent only on read
		/// and create, so this id names the variable when it is first created.
		/// </summary>
		public VariableStatic(string id) : base(id)
		{
		}

        #endregion    
    }
}
