/*
 * Three JSON-mapped strings: a source, plus its md5 and sha256 values.
 */
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types  {

	public class PackageSource {

		#region Members
		[JsonProperty]
		public string md5;

		[JsonProperty]
		public string sha256;

		[JsonProperty]
		public string source;
		#endregion Members
	}
}
