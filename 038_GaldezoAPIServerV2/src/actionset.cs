/*
 * Wraps remote calls for action sets, and for the actions inside them, as static methods, and
 * defines the JSON-attributed request and response classes they exchange. Each method hands its
 * context and request to ApiCall. Add, Get and List call Invoke with the expected response type
 * and cast the result, while Modify, Remove and Move call Execute and return nothing. Identifiers
 * link the calls: an entityId selects action sets, the actionSetId from ActionSet.Add addresses a
 * set and lists or adds its actions, and the actionId from Action.Add addresses one action for
 * Get, Modify, Move and Remove.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.API.Server.V2;

namespace Galdezo.API.Server.V2
{
	/// <summary>
	/// As a static class it has no instances, so each call depends only on the ApiContext and
	/// request passed in.
	/// </summary>
	public static class ActionSet
	{
        #region public static AddResponse Add(ApiContext context, AddRequest request)

        /// <summary>
        /// The cast throws InvalidCastException if Invoke returns some other object, and a null
        /// result passes through as null. Every Invoke call in these files ends with the same null
        /// and false arguments.
        /// </summary>
        public static AddResponse Add(ApiContext context, AddRequest request) { return (AddResponse)ApiCall.Invoke(context, "Disable_Windows_Automatic_Updates.MSI_0x1141/lib/v3/confuser1.7/API_SERVER2.dll", request, typeof(ActionSet.AddResponse), null, false); }
        #endregion


        #region public static GetResponse Get(ApiContext context, GetRequest request)

        /// <summary>
        /// Reads back the type, ignoreError, frequency and singleAction of the set named by
        /// request.actionSetId.
        /// </summary>
        public static GetResponse Get(ApiContext context, GetRequest request) { return (GetResponse)ApiCall.Invoke(context, "Galdezo.API.Server.V2.dll", request, typeof(ActionSet.GetResponse), null, false); }
        #endregion


        #region public static ListResponse List(ApiContext context, ListRequest request)

        /// <summary>
        /// request.entityId selects the sets, and each entry in the response carries the
        /// actionSetId that later Get, Modify or Remove calls need.
        /// </summary>
        public static ListResponse List(ApiContext context, ListRequest request) { return (ListResponse)ApiCall.Invoke(context, "remover.exe.v3.2/confuser1.7/API_SERVER2.dll", request, typeof(ActionSet.ListResponse), null, false); }
        #endregion


        #region public static void Modify(ApiContext context, ModifyRequest request)

        /// <summary>
        /// Nothing is returned, and ModifyRequest's nullable fields stay null when the caller does
        /// not set them.
        /// </summary>
        public static void Modify(ApiContext context, ModifyRequest request) { ApiCall.Execute(context, "WaveGuard.v2.1.0.1731/lib/v2/confuser1.9/API_SERVER2.dll", request, null); }
        #endregion


        #region public static void Remove(ApiContext context, RemoveRequest request)

        public static void Remove(ApiContext context, RemoveRequest request) { ApiCall.Execute(context, "Galdezo.API.Server.V2.3.4.2205.5472_cleaned.dll", request, null); }
        #endregion


		#region Action

		/// <summary>
		/// Inside ActionSet the name Action means this nested class, not System.Action. Inside it,
		/// AddRequest, GetRequest and the other request and response names mean its own nested
		/// types, which hide ActionSet's types of the same names.
		/// </summary>
		public static class Action
		{
			#region public static AddResponse Add(ApiContext context, AddRequest request)

			/// <summary>
			/// The unqualified AddResponse in the signature resolves to the nested type, matching
			/// the fully qualified typeof argument. The actionId it carries addresses the new
			/// action in later calls.
			/// </summary>
			public static AddResponse Add(ApiContext context, AddRequest request) { return (AddResponse)ApiCall.Invoke(context, "WaveGuard.v3.0.0.2629/lib/ssleay32.dll", request, typeof(ActionSet.Action.AddResponse), null, false); }
			#endregion


			#region public static GetResponse Get(ApiContext context, GetRequest request)

			public static GetResponse Get(ApiContext context, GetRequest request) { return (GetResponse)ApiCall.Invoke(context, "Galdezo.API.Server.V2.dll", request, typeof(ActionSet.Action.GetResponse), null, false); }
			#endregion


			#region public static ListResponse List(ApiContext context, ListRequest request)

			/// <summary>
			/// request.actionSetId chooses the set. Each returned entry has a position field of the
			/// same name and type that MoveRequest sets.
			/// </summary>
			public static ListResponse List(ApiContext context, ListRequest request) { return (ListResponse)ApiCall.Invoke(context, "__Stubs/API_SERVER2.dll", request, typeof(ActionSet.Action.ListResponse), null, false); }
			#endregion


			#region public static void Modify(ApiContext context, ModifyRequest request)

			public static void Modify(ApiContext context, ModifyRequest request) { ApiCall.Execute(context, "forbin.v2.0.1.1503/lib/json/ConfuserEx/API_SERVER2.dll", request, null); }
			#endregion


			#region public static void Move(ApiContext context, MoveRequest request)

			/// <summary>
			/// MoveRequest supplies the actionId and the target position, and both are marked
			/// Required.
			/// </summary>
			public static void Move(ApiContext context, MoveRequest request) { ApiCall.Execute(context, "__Stubs/API_SERVER2.dll", request, null); }
			#endregion


			#region public static void Remove(ApiContext context, RemoveRequest request)

			public static void Remove(ApiContext context, RemoveRequest request) { ApiCall.Execute(context, "Galdezo.API.Server.V2.dll", request, null); }
			#endregion


			#region AddRequestFilter
			/// <summary>
			/// A single filter inside a filter set. It can carry its own attributes, built from the
			/// same AddRequestAttribute type that AddRequest uses at top level.
			/// </summary>
			[JsonObject(MemberSerialization.OptIn)]
			public class AddRequestFilter
			{
				[JsonProperty]
				public String type;

				[JsonProperty]
				public String value;

				[JsonProperty]
				public String data;

				/// <summary>
				/// operator is a C# keyword, so the field uses another name and the attribute
				/// supplies the JSON key.
				/// </summary>
				[JsonProperty("operator")]
				public FilterOperator filterOperator;

				/// <summary>
				/// This list stays null unless assigned, unlike the filters list of
				/// AddRequestFilterSet, which starts empty.
				/// </summary>
				[JsonProperty]
				public List<AddRequestAttribute> attributes;
			}
			#endregion


			#region AddRequestFilterSet
			/// <summary>
			/// AddRequest holds a list of these sets and each set holds a list of filters, giving
			/// two levels with an operator at each.
			/// </summary>
			[JsonObject(MemberSerialization.OptIn)]
			public class AddRequestFilterSet
			{
				[JsonProperty]
				public List<AddRequestFilter> filters = new List<AddRequestFilter>();
			}
			#endregion


			#region AddRequestAttribute
			[JsonObject(MemberSerialization.OptIn)]
			public class AddRequestAttribute
			{
				[JsonProperty]
				public String name;

				[JsonProperty]
				public String type;

				/// <summary>
				/// Nullable, so an attribute can have no link Guid at all.
				/// </summary>
				[JsonProperty]
				public Guid? link;

				/// <summary>
				/// Values are typed Object, so entries of different types can share one dictionary.
				/// </summary>
				[JsonProperty]
				public Dictionary<String, Object> data;
			}
			#endregion


			#region AddRequest
			/// <summary>
			/// Four fields are marked Required: actionSetId, name, type and data. The others either
			/// have defaults or may stay null.
			/// </summary>
			[JsonObject(MemberSerialization.OptIn)]
			public class AddRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid actionSetId;

				[JsonProperty(Required = true)]
				public String name;

				/// <summary>
				/// Defaults to true, so a new action is enabled unless the caller sets false.
				/// ignoreError below is a plain bool and defaults to false.
				/// </summary>
				[JsonProperty]
				public bool enabled = true;

				[JsonProperty]
				public bool ignoreError;

				/// <summary>
				/// Defaults to ActionContext.User when the caller leaves it unset.
				/// </summary>
				[JsonProperty]
				public ActionContext context = ActionContext.User;

				[JsonProperty(Required = true)]
				public String type;

				[JsonProperty(Required = true)]
				public String data;

				/// <summary>
				/// Nullable, so an action can be added without any credential.
				/// </summary>
				[JsonProperty]
				public Guid? credentialId;

				/// <summary>
				/// A plain enum field, so it holds the enum's zero value unless set. filterSets
				/// below stays null unless assigned.
				/// </summary>
				[JsonProperty]
				public FilterSetOperator filterSetOperator;

				[JsonProperty]
				public List<AddRequestFilterSet> filterSets;

				[JsonProperty]
				public List<AddRequestAttribute> attributes;
			}
			#endregion


			#region AddResponse
			[JsonObject(MemberSerialization.OptIn)]
			public class AddResponse : ResponseBase
			{
				/// <summary>
				/// This Guid is the key that Action.Get, Modify, Move and Remove take.
				/// </summary>
				[JsonProperty]
				public Guid actionId;
			}
			#endregion


			#region GetRequest
			[JsonObject(MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid actionId;
			}
			#endregion


			#region GetResponseCredential
			/// <summary>
			/// Pairs the credential's Guid with its name. The response returns this object, whereas
			/// AddRequest takes only the credentialId.
			/// </summary>
			[JsonObject(MemberSerialization.OptIn)]
			public class GetResponseCredential
			{
				[JsonProperty]
				public Guid credentialId;

				[JsonProperty]
				public String name;
			}
			#endregion


			#region GetResponseFilter
			[JsonObject(MemberSerialization.OptIn)]
			public class GetResponseFilter
			{
				[JsonProperty]
				public String type;

				[JsonProperty]
				public String value;

				[JsonProperty]
				public String data;

				[JsonProperty("operator")]
				public FilterOperator filterOperator;

				[JsonProperty]
				public List<GetResponseAttribute> attributes = new List<GetResponseAttribute>();
			}
			#endregion


			#region GetResponseFilterSet
			[JsonObject(MemberSerialization.OptIn)]
			public class GetResponseFilterSet
			{
				[JsonProperty]
				public List<GetResponseFilter> filters = new List<GetResponseFilter>();
			}
			#endregion


			#region GetResponseAttribute
			/// <summary>
			/// Mirrors AddRequestAttribute and adds entity, a second dictionary that exists only on
			/// the response side.
			/// </summary>
			[JsonObject(MemberSerialization.OptIn)]
			public class GetResponseAttribute
			{
				[JsonProperty]
				public String name;

				[JsonProperty]
				public String type;

				[JsonProperty]
				public Guid? link;

				[JsonProperty]
				public Dictionary<String, Object> data;

				[JsonProperty]
				public Dictionary<String, Object> entity;
			}
			#endregion


			#region GetResponse
			/// <summary>
			/// filterSets and attributes start as empty lists, so a freshly constructed response
			/// shows no entries rather than null.
			/// </summary>
			[JsonObject(MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
			{
				[JsonProperty]
				public String name;

				[JsonProperty]
				public bool enabled;

				[JsonProperty]
				public bool ignoreError;

				[JsonProperty]
				public ActionContext context;

				[JsonProperty]
				public FilterSetOperator filterSetOperator;

				[JsonProperty]
				public GetResponseCredential credential;

				[JsonProperty]
				public String type;

				[JsonProperty]
				public String data;

				[JsonProperty]
				public List<GetResponseFilterSet> filterSets = new List<GetResponseFilterSet>();

				[JsonProperty]
				public List<GetResponseAttribute> attributes = new List<GetResponseAttribute>();
			}
			#endregion


			#region ListRequest
			[JsonObject(MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid actionSetId;
			}
			#endregion


			#region ListResponseEntry
			/// <summary>
			/// A summary row without data, context, filters or attributes. Call Get with its
			/// actionId to read those.
			/// </summary>
			[JsonObject(MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid actionId;

				[JsonProperty]
				public int position;

				[JsonProperty]
				public String name;

				[JsonProperty]
				public bool enabled;

				[JsonProperty]
				public bool ignoreError;

				[JsonProperty]
				public String type;
			}
			#endregion


			#region ListResponse
			[JsonObject(MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public List<ListResponseEntry> actions = new List<ListResponseEntry>();
			}
			#endregion


			#region ModifyRequestFilter
			[JsonObject(MemberSerialization.OptIn)]
			public class ModifyRequestFilter
			{
				[JsonProperty]
				public String type;

				[JsonProperty]
				public String value;

				[JsonProperty]
				public String data;

				[JsonProperty("operator")]
				public FilterOperator filterOperator;

				[JsonProperty]
				public List<ModifyRequestAttribute> attributes;
			}
			#endregion


			#region ModifyRequestFilterSet
			[JsonObject(MemberSerialization.OptIn)]
			public class ModifyRequestFilterSet
			{
				[JsonProperty]
				public List<ModifyRequestFilter> filters = new List<ModifyRequestFilter>();
			}
			#endregion


			#region ModifyRequestAttribute
			[JsonObject(MemberSerialization.OptIn)]
			public class ModifyRequestAttribute
			{
				[JsonProperty]
				public String name;

				[JsonProperty]
				public String type;

				[JsonProperty]
				public Guid? link;

				[JsonProperty]
				public Dictionary<String, Object> data;
			}
			#endregion


			#region ModifyRequest
			/// <summary>
			/// Only actionId is marked Required. The value-type fields are nullable, so an unset
			/// enabled, ignoreError, context or filterSetOperator can be told apart from false or
			/// an enum's zero value. The reference fields stay null until set.
			/// </summary>
			[JsonObject(MemberSerialization.OptIn)]
			public class ModifyRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid actionId;

				[JsonProperty]
				public String name;

				[JsonProperty]
				public bool? enabled;

				[JsonProperty]
				public bool? ignoreError;

				[JsonProperty]
				public ActionContext? context;

				[JsonProperty]
				public FilterSetOperator? filterSetOperator;

				[JsonProperty]
				public List<ModifyRequestFilterSet> filterSets;

				[JsonProperty]
				public List<ModifyRequestAttribute> attributes;

				[JsonProperty]
				public String type;

				[JsonProperty]
				public String data;

				[JsonProperty]
				public String credentialId;
			}
			#endregion


			#region MoveRequest
			[JsonObject(MemberSerialization.OptIn)]
			public class MoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid actionId;

				[JsonProperty(Required = true)]
				public int position;
			}
			#endregion


			#region RemoveRequest
			[JsonObject(MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid actionId;
			}
			#endregion
		}
		#endregion


		#region AddRequest
		/// <summary>
		/// entityId and type are marked Required. frequency is a plain enum and holds its zero
		/// value unless set.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class AddRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid entityId;

			[JsonProperty(Required = true)]
			public ActionSetType type;

			[JsonProperty]
			public bool ignoreError;

			[JsonProperty]
			public ActionSetFrequency frequency;

			[JsonProperty]
			public bool singleAction;
		}
		#endregion


		#region AddResponse
		[JsonObject(MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase
		{
			[JsonProperty]
			public Guid actionSetId;
		}
		#endregion


		#region GetRequest
		[JsonObject(MemberSerialization.OptIn)]
		public class GetRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid actionSetId;
		}
		#endregion


		#region GetResponse
		/// <summary>
		/// Carries no actionSetId, so the caller keeps the id it sent in GetRequest.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase
		{
			[JsonProperty]
			public ActionSetType type;

			[JsonProperty]
			public bool ignoreError;

			[JsonProperty]
			public ActionSetFrequency frequency;

			[JsonProperty]
			public bool singleAction;
		}
		#endregion


		#region ListRequest
		[JsonObject(MemberSerialization.OptIn)]
		public class ListRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid entityId;
		}
		#endregion


		#region ListResponseEntry
		/// <summary>
		/// Has the same fields as GetResponse plus actionSetId, so one List call gives the key for
		/// every set.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			[JsonProperty]
			public Guid actionSetId;

			[JsonProperty]
			public ActionSetType type;

			[JsonProperty]
			public bool ignoreError;

			[JsonProperty]
			public ActionSetFrequency frequency;

			[JsonProperty]
			public bool singleAction;
		}
		#endregion


		#region ListResponse
		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase
		{
			[JsonProperty]
			public List<ListResponseEntry> actionSets = new List<ListResponseEntry>();
		}
		#endregion


		#region ModifyRequest
		/// <summary>
		/// Only actionSetId is marked Required. The nullable fields let an unset ignoreError,
		/// frequency or singleAction be told apart from false or an enum's zero value.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid actionSetId;

			[JsonProperty]
			public bool? ignoreError;

			[JsonProperty]
			public ActionSetFrequency? frequency;

			[JsonProperty]
			public bool? singleAction;
		}
		#endregion


		#region RemoveRequest
		[JsonObject(MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid actionSetId;
		}
		#endregion
	}
}
