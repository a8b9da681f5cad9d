using System;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types  {

	public class PackageKB {

		#region Members
		/// <summary>
		/// KB string.
		/// </summary>
		[JsonProperty]
		public string id;


		/// <summary>
		/// Article URI.
		/// </summary>
		[JsonProperty]
		public Uri articleUrl;
		#endregion Members
	}
}
