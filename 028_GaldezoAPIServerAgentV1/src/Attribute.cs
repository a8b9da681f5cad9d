/*
 * Named attribute attached to actions, action sets and filters, with an optional link to another
 * entity and free-form data.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	/// <summary>
	/// Inside this namespace the name binds to this class rather than System.Attribute, because
	/// types in the enclosing namespace take precedence over using directives.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Attribute
	{
		/// <summary>
		/// The wire key "name" is read into ID, and "data" feeds Settings below.
		/// </summary>
		[JsonProperty(Name="name")]
		public string ID { get; set; }

		[JsonProperty(Name="type")]
		public int LegacyType { get; set; }

		[JsonProperty(Name="linkRef", Ignore=IgnoreCondition.WhenNull)]
		public EntityRef Link { get; set; }

		[JsonProperty(Name="link", Ignore=IgnoreCondition.WhenNull)]
		public Guid? LinkId { get; set; }

		[JsonProperty(Name="data", Ignore=IgnoreCondition.WhenNull)]
		public Dictionary<string, object> Settings { get; set; }

		[JsonProperty(Name="entity", Ignore=IgnoreCondition.WhenNull)]
		public Dictionary<string, object> Entity { get; set; }
	}
}
