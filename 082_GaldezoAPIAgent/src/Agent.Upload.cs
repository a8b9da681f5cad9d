/*
 * Sends a PathRequest, marked primary, to the Upload.Install endpoint through Agent.CallEndpoint
 * and returns a PathResponse holding a taskId.
 */
using System;
using Galdezo.Json;
using Galdezo.API.Common;

namespace Galdezo.API.Agent
{
	public static class Upload
	{
		public static PathResponse Install(PathRequest request)
		{
			// The request must be non-null, since it is dereferenced here without a check.
			request.primary = true;
			return Agent.CallEndpoint<PathResponse>( "Upload.Install", request );
		}

		[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
		public class PathRequest : RequestBase
		{
			[JsonProperty()] public string path;
		}

		[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
		public class PathResponse : ResponseBase
		{
			[JsonProperty()] public Guid taskId;
		}
	}
}
