using System;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Media item object in the system.
	/// </summary>
	public class Media {

		#region Properties
		/// <summary>
		/// Identifier
		/// </summary>
		[JsonProperty]
		public Guid id;


		/// <summary>
		/// Type
		/// </summary>
		[JsonProperty]
		public string type;


		/// <summary>
		/// Name
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string name;


		/// <summary>
		/// Description
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string description;


		/// <summary>
		/// Content
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Content content;


		/// <summary>
		/// URL
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string url;
		#endregion Properties
	}
}
