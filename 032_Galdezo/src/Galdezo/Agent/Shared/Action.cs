/*
 * An action description that is serialized with opt-in members, so only the properties marked for
 * JSON are written. All setters are protected, so values come from deserialization or from derived
 * types. Settings and Attributes start as empty dictionaries, so they are never null unless
 * something assigns null.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Action
	{
		[JsonProperty]
		public virtual Guid ID { get; protected set; }

		[JsonProperty]
		public virtual string Type { get; protected set; }

		[JsonProperty]
		public virtual string Name { get; protected set; }

		[JsonProperty]
		public virtual ActionContext Context { get; protected set; }

		/// <summary>
		/// Left out of the JSON when false, and kept out when Settings or Attributes is null.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
		public virtual bool IgnoreErrors { get; protected set; }

		[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
		public virtual Dictionary<string, object> Settings { get; protected set; } = new Dictionary<string, object>();

		[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
		public Dictionary<string, Attribute> Attributes { get; protected set; } = new Dictionary<string, Attribute>();
	}
}
