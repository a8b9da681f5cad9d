using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Entity
	{
		/// <summary>
		/// Entity variables behaive mostly like entity attributes in how they get used in TaskSequences. 
		/// </summary>
		public static class Variable
		{
			/// <summary>
			/// Lists all variables for Entity 
			/// </summary>
			public static Variable.ListResponse List(API.Common.ApiContext context, Variable.ListRequest request)
			{
				return (Variable.ListResponse)APIRequest(context, "Entity/Variable/List", request, typeof(Variable.ListResponse));
			}
			
			/// <summary>
			/// Adds or modifies variable(s) for entity 
			/// </summary>
			public static void Set(API.Common.ApiContext context, Variable.SetRequest request)
			{
				APIRequest(context, "Entity/Variable/Set", request);
			}
			
			/// <summary>
			/// Removes an entity variable by name 
			/// </summary>
			public static Variable.UnsetResponse Unset(API.Common.ApiContext context, Variable.UnsetRequest request)
			{
				return (Variable.UnsetResponse)APIRequest(context, "Entity/Variable/Unset", request, typeof(Variable.UnsetResponse));
			}
			
			/// <summary>
			/// Request object for Variable.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListRequest : List.Request
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;

				/// <summary>
				/// System
				/// </summary>
				[JsonProperty()]
				public bool system;
			}

			/// <summary>
			/// Response entry for Variable.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponseEntry
			{
				[JsonProperty()]
				public bool inherited;

				[JsonProperty()]
				public string name;

				[JsonProperty()]
				public string value;
			}

			/// <summary>
			/// Response object for Variable.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponse : API.Common.ResponseBase
			{
				[JsonProperty()]
				public int count;

				[JsonProperty()]
				public List<ListResponseEntry> variables = new List<ListResponseEntry>();
			}

			/// <summary>
			/// SetVariable entry for Variable.Set()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class SetRequestEntry
			{
				/// <summary>
				/// Variable name
				/// </summary>
				[JsonProperty()]
				public string name;

				/// <summary>
				/// Variable value
				/// </summary>
				[JsonProperty()]
				public string value;
			}

			/// <summary>
			/// Request object for Variable.Set()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class SetRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;

				/// <summary>
				/// List of variables
				/// </summary>
				[JsonProperty()]
				public SetRequestEntry[] variables;
			}

			/// <summary>
			/// Request object for Variable.Unset()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class UnsetRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;

				/// <summary>
				/// Variable name
				/// </summary>
				[JsonProperty(Required = true)]
				public string name;
			}

			/// <summary>
			/// Response object for Variable.Unset()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class UnsetResponse : API.Common.ResponseBase
			{
				[JsonProperty()]
				public string value;
			}
		}
	}
}
