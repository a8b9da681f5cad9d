/*
 * Wraps the agent's per-package operations, each a pair of request and reply models plus a static
 * method. Distribute, Install, Launch, Repair and Uninstall each take a package id and optional
 * version, set primary on the request and post it through Agent.CallEndpoint to their own path,
 * and each reply carries a task id. The list models pair package ids with per-entry task, progress
 * and fault data.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Agent
{
	public static class Package
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class DistributeRequest : RequestBase
		{
			[JsonProperty]
			public Guid packageId;
			[JsonProperty]
			public Guid? version;
			/// <summary>
			/// Starts empty so callers can add entries directly; it is written in the dictionary
			/// form set by the shared contract.
			/// </summary>
			[JsonProperty]
			public Dictionary<string, string> variables = new Dictionary<string, string>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class DistributeResponse : ResponseBase
		{
			[JsonProperty]
			public Guid taskId;
		}

		public static DistributeResponse Distribute(Package.DistributeRequest request)
		{
			// The request must not be null, since the flag is set on it directly.
			request.primary = true;
			return Agent.CallEndpoint<DistributeResponse>("api/v3/package/distribute", request);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListRequestEntry
		{
			[JsonProperty]
			public Guid packageId;
			[JsonProperty]
			public Guid? version;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListRequest : RequestBase
		{
			/// <summary>
			/// Unlike the reply lists this one starts null unless the caller assigns it.
			/// </summary>
			[JsonProperty]
			public List<ListRequestEntry> packages;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			[JsonProperty]
			public Guid packageId;
			[JsonProperty]
			public Guid? taskId;
			[JsonProperty]
			public int? progress;
			/// <summary>
			/// Per-package fault; CallEndpoint checks only the top-level fault, so an entry can
			/// report a fault while the call itself returns normally.
			/// </summary>
			[JsonProperty]
			public ResponseFault fault;
			[JsonProperty]
			public bool enabled;
			[JsonProperty]
			public bool repair;
			[JsonProperty]
			public bool installed;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase
		{
			[JsonProperty]
			public List<ListResponseEntry> packages = new List<ListResponseEntry>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class InstallRequest : RequestBase
		{
			[JsonProperty]
			public Guid packageId;
			[JsonProperty]
			public Guid? version;
			/// <summary>
			/// Same shape as the distribute and launch requests, with variables starting empty.
			/// </summary>
			[JsonProperty]
			public Dictionary<string, string> variables = new Dictionary<string, string>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class InstallResponse : ResponseBase
		{
			[JsonProperty]
			public Guid taskId;
		}

		public static InstallResponse Install(Package.InstallRequest request)
		{
			// The request must not be null, since the flag is set on it directly.
			request.primary = true;
			return Agent.CallEndpoint<Package.InstallResponse>("api/v3/package/install", request);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class LaunchRequest : RequestBase
		{
			[JsonProperty]
			public Guid packageId;
			[JsonProperty]
			public Guid? version;
			[JsonProperty]
			public Dictionary<string, string> variables = new Dictionary<string, string>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class LaunchResponse : ResponseBase
		{
			[JsonProperty]
			public Guid taskId;
		}

		public static LaunchResponse Launch(Package.LaunchRequest request)
		{
			// The request must not be null here either; any reply fault is raised by CallEndpoint.
			request.primary = true;
			return Agent.CallEndpoint<Package.LaunchResponse>("api/v3/package/launch", request);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RepairRequest : RequestBase
		{
			[JsonProperty]
			public Guid packageId;
			[JsonProperty]
			public Guid? version;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RepairResponse : ResponseBase
		{
			[JsonProperty]
			public Guid taskId;
		}

		public static RepairResponse Repair(Package.RepairRequest request)
		{
			// Repair and uninstall requests carry no variables, only the package id and optional
			// version.
			request.primary = true;
			return Agent.CallEndpoint<Package.RepairResponse>("api/v3/package/repair", request);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class UninstallRequest : RequestBase
		{
			[JsonProperty]
			public Guid packageId;
			[JsonProperty]
			public Guid? version;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class UninstallResponse : ResponseBase
		{
			[JsonProperty]
			public Guid taskId;
		}

		public static UninstallResponse Uninstall(Package.UninstallRequest request)
		{
			// The request must not be null, since the flag is set on it directly.
			request.primary = true;
			return Agent.CallEndpoint<Package.UninstallResponse>("api/v3/package/uninstall", request);
		}
	}
}
