/*
 * Wraps the agent's Task.Get and Task.List endpoints. Each static method marks a non-null request
 * as primary and passes it, with its endpoint name, to Agent.CallEndpoint, which returns the typed
 * response. The nested classes give the JSON shapes of these calls: the requests derive from
 * RequestBase and the responses from ResponseBase. ListResponseEntry repeats most GetResponse
 * fields for each task and adds taskId.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.API.Common;

namespace Galdezo.API.Agent
{
	public static class Task
	{
		public static GetResponse Get (GetRequest request)
		{
			// A null request skips the flag and goes to CallEndpoint as null.
			if (request != null) request.primary = true;
			return Agent.CallEndpoint<GetResponse> ("Task.Get", request);
		}

		public static ListResponse List (ListRequest request)
		{
			if (request != null) request.primary = true;
			return Agent.CallEndpoint<ListResponse> ("Task.List", request);
		}

		[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
		public class GetRequest : RequestBase
		{
			[JsonProperty()] public Guid taskId;
		}

		[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
		public class GetResponse : ResponseBase
		{
			[JsonProperty()] public int? sessionId;
			[JsonProperty()] public string identity;
			[JsonProperty()] public Guid? entityId;
			[JsonProperty()] public string entityName;
			[JsonProperty()] public string name;
			[JsonProperty()] public string title;
			[JsonProperty()] public string action;
			[JsonProperty()] public bool hidden;
			[JsonProperty()] public string type;
			[JsonProperty()] public DateTime started;
			[JsonProperty()] public DateTime? completed;
			/// <summary>
			/// This is the only field here with a WhenNull ignore condition, and ListResponseEntry
			/// has no contentId.
			/// </summary>
			[JsonProperty( Ignore=IgnoreCondition.WhenNull )] public Guid? contentId;
			[JsonProperty()] public int? progress;
			[JsonProperty()] public ResponseFault result;
		}

		[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
		public class ListResponseEntry
		{
			[JsonProperty()] public Guid taskId;
			[JsonProperty()] public int? sessionId;
			[JsonProperty()] public string identity;
			[JsonProperty()] public Guid? entityId;
			[JsonProperty()] public string entityName;
			[JsonProperty()] public string name;
			[JsonProperty()] public string title;
			[JsonProperty()] public string action;
			[JsonProperty()] public bool hidden;
			[JsonProperty()] public string type;
			[JsonProperty()] public DateTime started;
			[JsonProperty()] public DateTime? completed;
			[JsonProperty()] public int? progress;
			/// <summary>
			/// The per-task fault is named fault here but result in GetResponse.
			/// </summary>
			[JsonProperty()] public ResponseFault fault;
		}

		[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
		public class ListResponse : ResponseBase
		{
			[JsonProperty()] public List<ListResponseEntry> tasks = new List<ListResponseEntry>();
		}

		[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
		public class ListRequest : RequestBase
		{
			/// <summary>
			/// Both filters start as empty lists rather than null.
			/// </summary>
			[JsonProperty()] public List<Guid> tasks = new List<Guid>();
			[JsonProperty()] public List<String> types = new List<string>();
		}
	}
}
