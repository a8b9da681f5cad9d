using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Package with the store's release details, as Package.Get, Package.List and Package.Updates answer it.
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class PackageDetails : Package {

		[JsonProperty]
		public DateTime released;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public PackageProductVersion productVersion;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public PackageProduct product;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public PackageManufacturer manufacturer;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public PackagePlatform platform;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public PackageLanguage language;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Uri infoUrl;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Uri releaseNotesUrl;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public PackageSource source;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public PackageVirusInfo virusReport;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<PackageCVE> cve;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<PackageKB> kb;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<PackageSupersededBy> supersededBy;
	}
}
