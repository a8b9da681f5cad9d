/*
 * A serializable attribute entry made of an ID, an optional entity link and free-form settings,
 * which start as an empty dictionary.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.Shared
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Attribute
	{
		[JsonProperty]
		public virtual string ID { get; protected set; }
		
		/// <summary>
		/// The link is written only when it differs from its default value.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
		public virtual EntityRef Link { get; protected set; }
		
		[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
		public virtual Dictionary<string, object> Settings { get; protected set; } = new Dictionary<string, object>();
	}
}
