using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Filter set object
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class FilterSet {

		#region Members
		/// <summary>
		/// Filters
		/// </summary>
		[JsonProperty]
		public List<Filter> filters = new List<Filter> ();
		#endregion Members
	}
}
