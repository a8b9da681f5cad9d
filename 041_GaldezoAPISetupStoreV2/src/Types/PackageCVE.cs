using System;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types  {

	public class PackageCVE {

		#region Members
		/// <summary>
		/// CVE ID.
		/// </summary>
		[JsonProperty]
		public string id;


		/// <summary>
		/// CVE URI.
		/// </summary>
		[JsonProperty]
		public Uri cveUrl;

		/// <summary>
		/// CVE Score2 URI.
		/// </summary>
		[JsonProperty]
		public Uri cveScore2Url;


		/// <summary>
		/// CVE Score3 URI.
		/// </summary>
		[JsonProperty]
		public Uri cveScore3Url;


		/// <summary>
		/// CVE details URI.
		/// </summary>
		[JsonProperty]
		public Uri detailsUrl;


		/// <summary>
		/// NVD URI.
		/// </summary>
		[JsonProperty]
		public Uri nvdUrl;
		#endregion Members
	}
}
