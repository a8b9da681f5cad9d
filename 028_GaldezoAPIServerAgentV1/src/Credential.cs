/*
 * Credential record identified by id, with optional name, username settings and password.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Credential
	{
		[JsonProperty(Name="credentialId")]
		public Guid ID { get; set; }

		/// <summary>
		/// A Type of 0 and a RequireUserName of false are left out, so a reader should treat a
		/// missing key as that default.
		/// </summary>
		[JsonProperty(Name="type", Ignore=IgnoreCondition.IfDefaultValue)]
		public int Type { get; set; }

		[JsonProperty(Name="name", Ignore=IgnoreCondition.WhenNull)]
		public string Name { get; set; }

		[JsonProperty(Name="requireUsername", Ignore=IgnoreCondition.IfDefaultValue)]
		public bool RequireUserName { get; set; }

		/// <summary>
		/// UserName, CustomUserName and Password are each dropped when null.
		/// </summary>
		[JsonProperty(Name="username", Ignore=IgnoreCondition.WhenNull)]
		public string UserName { get; set; }

		[JsonProperty(Name="customUsername", Ignore=IgnoreCondition.WhenNull)]
		public string CustomUserName { get; set; }

		[JsonProperty(Name="password", Ignore=IgnoreCondition.WhenNull)]
		public string Password { get; set; }
	}
}
