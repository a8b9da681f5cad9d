/*
 * Groups actions into one set with shared filters, error handling, run frequency and attributes.
 * Each contained Action can also carry its own Filters.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class ActionSet
	{
		[JsonProperty(Name="id")]
		public Guid ID { get; set; }

		/// <summary>
		/// The numeric "type" key is read into LegacyType, while the set's current kind travels as
		/// "setType".
		/// </summary>
		[JsonProperty(Name="type")]
		public int LegacyType { get; set; }

		[JsonProperty(Name="setType")]
		public int Type { get; set; }

		[JsonProperty(Name="name", Ignore=IgnoreCondition.WhenNull)]
		public string Name { get; set; }

		[JsonProperty(Name="collection", Ignore=IgnoreCondition.WhenNull)]
		public string Collection { get; set; }

		[JsonProperty(Name="ignoreError", Ignore=IgnoreCondition.IfDefaultValue)]
		public bool IgnoreErrors { get; set; }

		[JsonProperty(Name="singleAction", Ignore=IgnoreCondition.IfDefaultValue)]
		public bool SingleAction { get; set; }

		[JsonProperty(Name="frequency")]
		public int Frequency { get; set; }

		[JsonProperty(Name="filters", Ignore=IgnoreCondition.WhenNull)]
		public Filters Filters { get; set; }
		
		/// <summary>
		/// Both lists start empty and can only be replaced from inside the class, so callers fill
		/// them in place.
		/// </summary>
		[JsonProperty(Name="actions", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Action> Actions { get; private set; } = new List<Action>();

		[JsonProperty(Name="attributes", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Attribute> Attributes { get; private set; } = new List<Attribute>();
	}
}
