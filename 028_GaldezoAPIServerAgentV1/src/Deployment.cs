/*
 * Package deployed to a device, keyed by "packageId", with a name, an optional description and a
 * stage number that is omitted when 0.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Deployment
	{
		[JsonProperty(Name="packageId")]
		public Guid ID { get; set; }

		[JsonProperty(Name="name")]
		public string Name { get; set; }

		[JsonProperty(Name="description", Ignore=IgnoreCondition.WhenNull)]
		public string Description { get; set; }

		[JsonProperty(Name="stage", Ignore=IgnoreCondition.IfDefaultValue)]
		public int Stage { get; set; }
	}
}
