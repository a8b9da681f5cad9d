/*
 * Describes one action in JSON form: its id, name and type, a numeric context, error handling,
 * free-form data and settings, the filters that select where it applies, and its attached
 * attributes.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Action
	{
		[JsonProperty(Name="actionId")]
		public Guid ID { get; set; }

		[JsonProperty(Name="name")]
		public string Name { get; set; }

		[JsonProperty(Name="type")]
		public string Type { get; set; }

		/// <summary>
		/// This is a plain number on the wire, not an instance of the Context class.
		/// </summary>
		[JsonProperty(Name="context")]
		public int Context { get; set; }

		[JsonProperty(Name="ignoreError", Ignore=IgnoreCondition.IfDefaultValue)]
		public bool IgnoreErrors { get; set; }

		[JsonProperty(Name="data", Ignore=IgnoreCondition.WhenEmpty)]
		public string Data { get; set; }

		[JsonProperty(Name="settings", Ignore=IgnoreCondition.WhenEmpty)]
		public Dictionary<string, object> Settings { get; set; }

		[JsonProperty(Name="filters")]
		public Filters Filters { get; set; }

		/// <summary>
		/// The setter is private and the list starts empty, so it is never null after construction
		/// and callers add to it in place.
		/// </summary>
		[JsonProperty(Name="attributes", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Attribute> Attributes { get; private set; } = new List<Attribute>();
	}
}
