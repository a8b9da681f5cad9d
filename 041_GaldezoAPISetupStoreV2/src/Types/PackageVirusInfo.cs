using System;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types  {

	public class PackageVirusInfo {

		#region Members
		/// <summary>
		/// Score.
		/// </summary>
		[JsonProperty]
		public int score;

		/// <summary>
		/// Total.
		/// </summary>
		[JsonProperty]
		public int total;


		/// <summary>
		/// Report URI.
		/// </summary>
		[JsonProperty]
		public Uri reportUrl;
		#endregion Members
	}
}
