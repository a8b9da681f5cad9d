using System;
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Package action object
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class Action {

		#region Members
		/// <summary>
		/// Action ID
		/// </summary>
		[JsonProperty]
		public Guid actionId;


		/// <summary>
		/// Action context
		/// </summary>
		[JsonProperty]
		public ActionContext context;


		/// <summary>
		/// Action data
		/// </summary>
		[JsonProperty]
		public string data;


		/// <summary>
		/// Action filters
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Filters filters;


		/// <summary>
		/// If true no error will be thrown when the action fails to execute
		/// </summary>
		[JsonProperty]
		public bool ignoreError;


		/// <summary>
		/// Action name
		/// </summary>
		[JsonProperty]
		public string name;


		/// <summary>
		/// Action type
		/// </summary>
		[JsonProperty]
		public string type;

		/// <summary>
		/// Action content
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<ActionContent> content;


		/// <summary>
		/// Attributes
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<EntityAttribute> attributes;
		#endregion Members
	}
}
