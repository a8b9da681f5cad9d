using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Entity
	{
		/// <summary>
		/// Actions are tasks that can be run as part of an ActionSet on various Entities. They run within tasksequences.
		/// </summary>
		public static class Action
		{
			/// <summary>
			/// Get entity actions 
			/// </summary>
			public static Action.GetResponse Get(API.Common.ApiContext context, Action.GetRequest request)
			{
				return (Action.GetResponse)APIRequest(context, "Entity/Action/Get", request, typeof(Action.GetResponse));
			}
			
			/// <summary>
			/// Request object for Action.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;

				/// <summary>
				/// ActionSetType
				/// </summary>
				[JsonProperty(Required = true)]
				public ActionSetType type;
			}

			/// <summary>
			/// Response entry for Action.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetResponseEntry
			{
				[JsonProperty()]
				public Guid actionId;

				[JsonProperty()]
				public int position;

				[JsonProperty()]
				public string name;

				[JsonProperty()]
				public bool enabled;

				[JsonProperty()]
				public bool ignoreError;

				[JsonProperty()]
				public string type;
			}

			/// <summary>
			/// Response object for Action.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetResponse : API.Common.ResponseBase
			{
				[JsonProperty()]
				public Guid? actionSetId;

				[JsonProperty()]
				public bool ignoreError;

				[JsonProperty()]
				public ActionSetFrequency frequency;

				[JsonProperty()]
				public bool singleAction;

				[JsonProperty()]
				public List<GetResponseEntry> actions = new List<GetResponseEntry>();
			}
		}
	}
}
