using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Action content
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class ActionContent : Content {

		#region Members
		/// <summary>
		/// Content name
		/// </summary>
		[JsonProperty]
		public string name;
		#endregion Members
	}
}
