using System;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types  {

	public class PackageSupersededBy {

		#region Members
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
		#endregion Members
	}
}
