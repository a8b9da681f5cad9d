/*
 * Client-side wrappers for the connector endpoints: each request class is serialized to JSON and
 * posted through ApiContext.API to a "connector/..." path. For endpoints that return data, the
 * reply is materialized as the matching response type. Add, Get, List and Refresh return typed
 * responses, while Modify and Remove return nothing. Connector is partial, so the package-listing
 * contracts nest under it as Connector.Package. No state is held here, since all transport goes
 * through the ApiContext passed to each call.
 */
using Galdezo.Json;
using Galdezo.API.Common;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server
{
	public static partial class Connector
	{
		#region AddRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public String name;

			[JsonProperty(Required = true)]
			public String type;

			[JsonProperty]
			public String data;

			[JsonProperty]
			public ConnectorMethod method;

			[JsonProperty]
			public String prefix;

			[JsonProperty]
			public String entitlements;

			[JsonProperty]
			public String snapshots;

			/// <summary>
			/// This is a field initializer, so an AddRequest built without setting this field
			/// carries enabled as true.
			/// </summary>
			[JsonProperty]
			public bool enabled = true;

			/// <summary>
			/// Likewise defaults to Unmanaged, and the field is non-nullable, so the object always
			/// holds some package type.
			/// </summary>
			[JsonProperty]
			public ConnectorPackageType packageType = ConnectorPackageType.Unmanaged;
		}
		#endregion

		#region AddResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase
		{
			[JsonProperty]
			public Guid connectorId;
		}
		#endregion

		#region GetRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid connectorId;
		}
		#endregion

		#region GetResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase
		{
			[JsonProperty]
			public String name;

			[JsonProperty]
			public bool enabled;

			[JsonProperty]
			public String type;

			[JsonProperty]
			public String data;

			/// <summary>
			/// Nullable, so the reply can carry no timestamp at all instead of default(DateTime).
			/// </summary>
			[JsonProperty]
			public DateTime? lastRun;

			[JsonProperty]
			public ConnectorMethod method;

			[JsonProperty]
			public ConnectorPackageType packageType;

			[JsonProperty]
			public String prefix;

			[JsonProperty]
			public String entitlements;

			[JsonProperty]
			public String snapshots;
		}
		#endregion

		#region ListRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListRequest : List.Request
		{ }
		#endregion

		#region ListResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			[JsonProperty]
			public Guid connectorId;

			[JsonProperty]
			public String name;

			[JsonProperty]
			public bool enabled;

			[JsonProperty]
			public String type;

			[JsonProperty]
			public DateTime? lastRun;

			[JsonProperty]
			public ConnectorMethod method;

			[JsonProperty]
			public ConnectorPackageType packageType;

			[JsonProperty]
			public String prefix;

			[JsonProperty]
			public String entitlements;

			[JsonProperty]
			public String snapshots;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase
		{
			/// <summary>
			/// count is a separate field from connectors, and nothing here ties it to
			/// connectors.Count.
			/// </summary>
			[JsonProperty]
			public int				count;

			[JsonProperty]
			public List<ListResponseEntry> connectors = new List<ListResponseEntry>();
		}
		#endregion

		#region ModifyRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase
		{
			/// <summary>
			/// The only field marked required, since it identifies which connector the change
			/// applies to.
			/// </summary>
			[JsonProperty(Required = true)]
			public Guid connectorId;

			[JsonProperty]
			public String name;

			/// <summary>
			/// Unlike in AddRequest, the optional value fields here are nullable, so a request can
			/// leave enabled, method and packageType unset (null) instead of being forced to carry
			/// false or a default enum value.
			/// </summary>
			[JsonProperty]
			public bool? enabled;

			[JsonProperty]
			public String data;

			[JsonProperty]
			public ConnectorMethod? method;

			[JsonProperty]
			public ConnectorPackageType? packageType;

			[JsonProperty]
			public String prefix;

			[JsonProperty]
			public String entitlements;

			[JsonProperty]
			public String snapshots;
		}
		#endregion

		#region RefreshRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RefreshRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid connectorId;

			[JsonProperty(Required = true)]
			public ConnectorScheduleType type;
		}
		#endregion

		#region RefreshResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RefreshResponse : ResponseBase
		{
			[JsonProperty]
			public Guid taskId;
		}
		#endregion

		#region RemoveRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid connectorId;

			[JsonProperty(Required = true)]
			public bool removePackages;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Each typed call passes the expected response Type to context.API and casts the object it
		/// returns. A result of another type would throw InvalidCastException, while null passes
		/// through the cast as null.
		/// </summary>
		public static AddResponse		Add(ApiContext context, AddRequest request) 		=>  (AddResponse)context.API("connector/add", request, typeof(AddResponse));
		public static GetResponse		Get(ApiContext context, GetRequest request) 		=>  (GetResponse)context.API("connector/get", request, typeof(GetResponse));
		public static ListResponse		List(ApiContext context, ListRequest request) 		=>  (ListResponse)context.API("connector/list", request, typeof(ListResponse));
		/// <summary>
		/// Modify and Remove use the API overload with no response type and discard any reply, so
		/// callers get no confirmation object.
		/// </summary>
		public static void				Modify(ApiContext context, ModifyRequest request) 	=>  context.API("connector/modify", request);
		public static RefreshResponse	Refresh(ApiContext context, RefreshRequest request)	=>  (RefreshResponse)context.API("connector/refresh", request, typeof(RefreshResponse));
		public static void 				Remove(ApiContext context, RemoveRequest request)	=>  context.API("connector/remove", request);
		#endregion
	}
}
