/*
 * Wraps the agent's file resolve call, posting a path and returning the path from the reply.
 */
using System.IO;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Agent
{
	public static class Resolve
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class FileRequest : RequestBase
		{
			[JsonProperty]
			public string path;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class FileResponse : ResponseBase
		{
			[JsonProperty]
			public string path;
		}

		public static FileResponse File(FileRequest request)
		{
			// The request must not be null, since the flag is set on it directly.
			request.primary = true;
			return Agent.CallEndpoint<FileResponse>("api/v3/resolve/file", request);
		}
	}
}
