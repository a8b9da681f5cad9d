using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Variables of a package, sent as an array of key and value pairs.
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class VariableSet {

		[JsonProperty ( DictionaryFormat = DictionaryFormat.Array )]
		public Dictionary<string, string> variables = new Dictionary<string, string> ( StringComparer.OrdinalIgnoreCase );
	}
}
