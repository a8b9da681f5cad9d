/*
 * Base for every request model; only primary is serialized, because sessionId and referrer are
 * always ignored.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.Agent
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class RequestBase
	{
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public Guid? sessionId;
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string referrer;
		[JsonProperty]
		public bool primary;
	}
}
