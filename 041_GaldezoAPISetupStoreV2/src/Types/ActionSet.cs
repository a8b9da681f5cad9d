using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Action set object in the system.
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class ActionSet {

		#region Properties
		/// <summary>
		/// Identifier
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.IfDefaultValue )]
		public Guid id;


		/// <summary>
		/// Type
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.IfDefaultValue )]
		public ActionSetType type;


		/// <summary>
		/// Name
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string name;


		/// <summary>
		/// Filters
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Filters filters;


		/// <summary>
		/// Collection
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string collection;


		/// <summary>
		/// If true no error will be thrown when the action fails to execute
		/// </summary>
		[JsonProperty]
		public bool ignoreError;


		/// <summary>
		/// Single Action
		/// </summary>
		[JsonProperty]
		public bool singleAction;


		/// <summary>
		/// Package frequency
		/// </summary>
		[JsonProperty]
		public ActionSetFrequency frequency;


		/// <summary>
		/// Attributes
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<EntityAttribute> attributes;


		/// <summary>
		/// Actions
		/// </summary>
		[JsonProperty]
		public List<Action> actions = new List<Action> ();
		#endregion Properties
	}
}
