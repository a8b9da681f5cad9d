/*
 * Wraps content transfer over ApiContext. Action and Get stream a download back and report its
 * filename and length, while Add uploads a stream and parses the JSON reply. Each shorter overload
 * just forwards to the one that also returns length and then discards the length.
 */
using Galdezo.Json;
using Galdezo.API.Common;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.API.Server
{
	public static class Content
	{
		#region AddResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddResponseItem : ResponseBase
		{
			[JsonProperty]
			public Guid contentId;

			[JsonProperty]
			public String name;

			[JsonProperty]
			public String filename;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase
		{
			[JsonProperty]
			public Guid? contentId;

			[JsonProperty]
			public List<AddResponseItem> content = new List<AddResponseItem>();
		}
		#endregion

		#region Methods
		public static Stream Action(ApiContext context, Guid actionId, out String filename) 
			{ long length; return Action(context, actionId, out filename, out length); }
		public static Stream Action(ApiContext context, Guid actionId, out String filename, out long length) 
			=> context.Download("action?action=" + actionId.ToString(), out filename, out length);

		public static Guid Add(ApiContext context, String file, Stream input, int? size = null)
		{
			// size is appended to the path only when it is given, and the using block disposes the
			// reply stream once it has been parsed.
			using (var response = context.Upload("add" + (size.HasValue ? "&size=" + size.ToString() : ""), input, file, 900000))
			{
				var result = JsonSerializer.FromStream<AddResponse>(response, null);
				// A fault in the reply is rethrown as FaultException. A null result and an empty
				// content list both fall through to the InvalidResponse throw, and only the first
				// item's contentId is ever returned.
				if (result != null && result.fault != null)
					throw new FaultException(result.fault.code, result.fault.message);
				if (result != null && result.content.Count > 0)
					return result.content[0].contentId;
				throw new FaultException(FaultCode.InvalidResponse, "no content information was returned");
			}
		}

		public static Stream Get(ApiContext context, Guid contentId, out String filename) 
		{ long length; return Get(context, contentId, out filename, out length); }
		public static Stream Get(ApiContext context, Guid contentId, out String filename, out long length) 
			=> context.Download("download?content=" + contentId.ToString(), out filename, out length);
		#endregion
	}
}
