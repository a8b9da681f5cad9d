/*
 * Request body asking to run one numbered step of an action, optionally tied to a session and an
 * identity.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class ActionExecuteRequest
	{
		/// <summary>
		/// No wire name is given, so the serializer's default naming applies.
		/// </summary>
		[JsonProperty(Ignore=IgnoreCondition.WhenNull)]
		public string Identity { get; set; }

		[JsonProperty(Name="sessionId")]
		public Guid? Session { get; set; }

		[JsonProperty(Name="actionId")]
		public Guid Action { get; set; }

		[JsonProperty(Name="actionStep")]
		public int Step { get; set; }
	}
}
