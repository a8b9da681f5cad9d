/*
 * Reference to an identity whose id is a string rather than a Guid, with optional type, names,
 * mail and user principal name.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class IdentityRef
	{
		[JsonProperty(Name="id")]
		public string ID { get; set; }

		[JsonProperty(Name="type", Ignore=IgnoreCondition.IfDefaultValue)]
		public int Type { get; set; }

		[JsonProperty(Name="name", Ignore=IgnoreCondition.WhenNull)]
		public string Name { get; set; }

		[JsonProperty(Name="displayName", Ignore=IgnoreCondition.WhenNull)]
		public string DisplayName { get; set; }

		[JsonProperty(Name="mail", Ignore=IgnoreCondition.WhenNull)]
		public string Mail { get; set; }

		/// <summary>
		/// The property name is spelled out, but it travels as the short key "upn".
		/// </summary>
		[JsonProperty(Name="upn", Ignore=IgnoreCondition.WhenNull)]
		public string UserPrincipalName { get; set; }
	}
}
