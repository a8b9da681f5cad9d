/*
 * Describes an event trigger on an entity: an integer type code, the targeted EntityRef, optional
 * custom data, a Delay that starts at zero and an Order value. Workspace keeps a list of these.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
	[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
	public sealed class Trigger
	{
		/// <summary>
		/// Trigger type
		/// </summary>
		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Type" )]
		public int Type { get; set; }

		/// <summary>
		/// Targeted entity
		/// </summary>
		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Entity" )]
		public EntityRef Entity { get; set; }

		/// <summary>
		/// Custom data
		/// </summary>
		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Data" )]
		public Dictionary<string,object> Data { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Delay" )]
		public int Delay { get; set; } = 0;

		/// <summary>
		/// Unlike the other properties, Order carries no JsonProperty attribute.
		/// </summary>
		public int Order { get; set; }
	}
}
