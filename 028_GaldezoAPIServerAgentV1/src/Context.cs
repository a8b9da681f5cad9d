/*
 * Named context with an id and an offline flag, used on a Device both as its primary context and
 * in its contexts list.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Context
	{
		[JsonProperty(Name="id")]
		public Guid ID { get; set; }

		[JsonProperty(Name="name")]
		public string Name { get; set; }

		[JsonProperty(Name="offline")]
		public bool Offline { get; set; }
	}
}
