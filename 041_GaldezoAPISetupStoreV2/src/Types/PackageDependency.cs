using System;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Package dependency object in the system.
	/// </summary>
	public class PackageDependency {

		#region Properties
		/// <summary>
		/// Identifier
		/// </summary>
		[JsonProperty]
		public Guid id;


		/// <summary>
		/// Name
		/// </summary>
		[JsonProperty]
		public string name;


		/// <summary>
		/// Type
		/// </summary>
		[JsonProperty]
		public int type = 10;

		#endregion Properties
	}
}
