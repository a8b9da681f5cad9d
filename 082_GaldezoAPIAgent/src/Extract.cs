/*
 * Declares the request and reply models for an icon call: the request carries a path and the reply
 * returns a content id as a Guid.
 */
using System;
using System.Net.Sockets;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Agent
{
	public static class Extract
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class IconRequest : RequestBase
		{
			[JsonProperty]
			public string path;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class IconResponse : ResponseBase
		{
			[JsonProperty]
			public Guid contentId;
		}
	}
}
