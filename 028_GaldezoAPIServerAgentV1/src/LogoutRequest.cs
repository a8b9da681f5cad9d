/*
 * Request to end one or more sessions, identified by their Guid ids.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class LogoutRequest
	{
		[JsonProperty()]
		public Guid[] Sessions { get; set; }
	}
}
