/*
 * Wraps three selection calls on the agent: File and Icon send a title and filter, Path sends a
 * title and a create flag, and each reply returns a path. All three set primary only on a non-null
 * request and post through Agent.CallEndpoint, which raises a reply fault as FaultException.
 */
using System.IO;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Agent
{
	public static class Select
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class FileRequest : RequestBase
		{
			[JsonProperty]
			public string title;
			[JsonProperty]
			public string filter;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class FileResponse : ResponseBase
		{
			[JsonProperty]
			public string path;
		}

		public static FileResponse File(FileRequest request)
		{
			// A null request is still posted, as an empty body without the primary flag.
			if (request != null)
				request.primary = true;
			return Agent.CallEndpoint<FileResponse>("api/v3/select/file", request);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class IconRequest : RequestBase
		{
			[JsonProperty]
			public string title;
			[JsonProperty]
			public string filter;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class IconResponse : ResponseBase
		{
			[JsonProperty]
			public string path;
		}

		public static IconResponse Icon(IconRequest request)
		{
			// Same null handling as File: the flag is set only when a request is given.
			if (request != null)
				request.primary = true;
			return Agent.CallEndpoint<IconResponse>("api/v3/select/icon", request);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class PathRequest : RequestBase
		{
			[JsonProperty]
			public string title;
			[JsonProperty]
			public bool create;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class PathResponse : ResponseBase
		{
			[JsonProperty]
			public string path;
		}

		public static PathResponse Path(PathRequest request)
		{
			// Same null handling as File; a null request goes out as an empty body.
			if (request != null)
				request.primary = true;
			return Agent.CallEndpoint<PathResponse>("api/v3/select/path", request);
		}
	}
}
