using System;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Packaga content object
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class Content {

		#region Members
		/// <summary>
		/// Package content ID
		/// </summary>
		[JsonProperty]
		public Guid contentId;


		/// <summary>
		/// Filename
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string filename;


		/// <summary>
		/// Hash
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string hash;


		/// <summary>
		/// URL
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string url;


		/// <summary>
		/// Size in bytes of the file content
		/// </summary>
		[JsonProperty]
		public long size = -1;
		#endregion Members
	}
}
