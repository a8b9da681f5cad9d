using System;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Shortcut of a package.
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class Shortcut {

		[JsonProperty]
		public string id;

		[JsonProperty]
		public string name;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string description;

		[JsonProperty]
		public bool enabled = true;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Guid? icon;

		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Content iconContent;
	}
}
