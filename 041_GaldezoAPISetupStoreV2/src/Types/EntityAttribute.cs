using System;
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Attribute object
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class EntityAttribute {

		#region Members
		/// <summary>
		/// Attribute name
		/// </summary>
		[JsonProperty]
		public string name;


		/// <summary>
		/// Attribute type
		/// </summary>
		[JsonProperty]
		public EntityAttributeType type;


		/// <summary>
		/// Link to a entity
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Guid? link;


		/// <summary>
		/// Attribute data
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Dictionary<string, object> data;


		/// <summary>
		/// Attribute entity
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Dictionary<string, object> entity;
		#endregion Members
	}
}
