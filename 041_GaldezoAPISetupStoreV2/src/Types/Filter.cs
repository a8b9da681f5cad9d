using System;
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Filter object
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class Filter {

		#region Members
		/// <summary>
		/// Type
		/// </summary>
		[JsonProperty]
		public string type;


		/// <summary>
		/// Value
		/// </summary>
		[JsonProperty]
		public string value;


		/// <summary>
		/// Action tag data
		/// </summary>
		[JsonProperty]
		public string data;


		/// <summary>
		/// Operator
		/// </summary>
		[JsonProperty]
		public FilterOperator @operator;


		/// <summary>
		/// Context
		/// </summary>
		[JsonProperty]
		public FilterContext context;


		/// <summary>
		/// Attributes
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<EntityAttribute> attributes;
		#endregion Members
	}
}
