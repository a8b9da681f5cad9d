using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Filters object
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class Filters {

		#region Members
		/// <summary>
		/// Logical operator
		/// </summary>
		[JsonProperty]
		public FilterSetOperator @operator;

		/// <summary>
		/// Inner filters
		/// </summary>
		[JsonProperty]
		public List<FilterSet> filterSets = new List<FilterSet> ();
		#endregion Members
	}
}
