using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Variable, object>>;
using LSort = System.Collections.Generic.IDictionary<System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Variable, object>>, bool>;
using LFilter = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Variable, bool>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a variable.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Variable")]
	public class Variable : Entity<string>
	{
		[RestProperty(Access = RestPropertyAccessFlags.Read | RestPropertyAccessFlags.Create)]
		public new string ID
		{
			get
			{
				return base.ID;
			}

			set
			{
				base.ID = value;
			}
		}

		/// <summary>
		/// Type of the variable.
		/// </summary>
		[RestProperty]
		public VariableType Type { get; protected set; }

		/// <summary>
		/// Either true or false.
		/// 
		/// True, if the variable is inherited from group or installation.
		/// False, if the variable is local to the specified installation.
		/// </summary>
		[RestProperty]
		public bool Inherited { get; protected set; }

        [RestProperty]
        public bool Sensitive { get; set; }

        #region Constructor(s)

        public Variable() : base()
		{
		}

		public Variable(string id) : base(id)
		{
		}

		#endregion   

		#region Public Methods

		/// <summary>
		/// Patches this variable.
		/// </summary>
		public Variable Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		/// <summary>
		/// Patches this variable.
		/// </summary>
		public Variable Patch(Variable data, HashSet<string> changes)
		{
			return client.Patch<Variable>(path + "/patch", data, changes.ToArray());
		}

		/// <summary>
		/// Deletes this variable.
		/// </summary>
		public void Delete()
		{
			client.Delete(path);
		}

        #endregion
    }
}
