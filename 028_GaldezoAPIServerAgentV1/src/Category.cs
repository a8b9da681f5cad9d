/*
 * Category with an id, a name and an optional icon, color and description; the icon is a
 * ContentRef, so it carries a file name, hash and size.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Category
	{
		[JsonProperty(Name="id")]
		public Guid ID { get; set; }

		[JsonProperty(Name="icon", Ignore=IgnoreCondition.WhenNull)]
		public ContentRef Icon { get; set; }

		[JsonProperty(Name="name")]
		public string Name { get; set; }

		[JsonProperty(Name="color", Ignore=IgnoreCondition.WhenNull)]
		public string Color { get; set; }

		[JsonProperty(Name="description", Ignore=IgnoreCondition.WhenNull)]
		public string Description { get; set; }
	}
}
