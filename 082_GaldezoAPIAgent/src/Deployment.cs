/*
 * Wraps the agent's deployment calls: List fetches the deployment entries with id, name and
 * description, and Start begins one by id and returns a task id. Both post through
 * Agent.CallEndpoint, so faults arrive as FaultException.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Agent
{
	public static class Deployment
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListRequest : RequestBase
		{
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			[JsonProperty]
			public Guid deploymentId;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string description;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase
		{
			[JsonProperty]
			public List<ListResponseEntry> deployments = new List<ListResponseEntry>();
		}

		public static ListResponse List()
		{
			// Needs no caller input, so it sends a fresh request with only the primary flag set.
			return Agent.CallEndpoint<Deployment.ListResponse>("api/v3/deployment/list", new Deployment.ListRequest() { primary = true });
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StartRequest : RequestBase
		{
			[JsonProperty]
			public Guid deploymentId;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StartResponse : ResponseBase
		{
			[JsonProperty]
			public Guid taskId;
		}

		public static StartResponse Start(StartRequest request)
		{
			// A null request skips the flag and is posted as an empty body.
			if (request != null)
				request.primary = true;
			return Agent.CallEndpoint<Deployment.StartResponse>("api/v3/deployment/start", request);
		}


	}
}
