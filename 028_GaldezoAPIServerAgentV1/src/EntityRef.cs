/*
 * Base reference to an entity by id, numeric type and optional name; ContentRef is registered as a
 * derived type under the name "ContentRef".
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	[JsonDerivedType(typeof(ContentRef), Name = "ContentRef")]
	public class EntityRef
	{
		[JsonProperty(Name="id")]
		public Guid ID { get; set; }

		[JsonProperty(Name="type")]
		public int Type { get; set; }

		[JsonProperty(Name="name", Ignore=IgnoreCondition.WhenNull)]
		public string Name { get; set; }
	}
}
