/*
 * Holds a JSON Web Key's type, use, key id and RSA modulus and exponent as strings, each mapped to
 * its short JSON member name.
 */
using Galdezo.Json;

namespace Galdezo.Jwt {
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Jwk {
		// https://tools.ietf.org/html/draft-ietf-jose-json-web-key-41#section-4.1
		[JsonProperty(Name = "kty", Ignore = IgnoreCondition.WhenNull)]
		public string KeyType { get; set; }
		
		[JsonProperty(Name = "use", Ignore = IgnoreCondition.WhenNull)]
		public string Use { get; set; }
		
		[JsonProperty(Name = "kid", Ignore = IgnoreCondition.WhenNull)]
		public string KeyId { get; set; }
		
		/// <summary>
		/// Modulus and exponent stay as the encoded strings from the JSON, and nothing here turns
		/// them into numbers.
		/// </summary>
		[JsonProperty(Name = "n", Ignore = IgnoreCondition.WhenNull)]
		public string Modulus { get; set; }
		
		[JsonProperty(Name = "e", Ignore = IgnoreCondition.WhenNull)]
		public string Exponent { get; set; }
	}
}
