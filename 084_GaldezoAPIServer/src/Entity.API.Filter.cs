using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Entity
	{
		/// <summary>
		/// Filters allow entity actions to match specific Entities
		/// </summary>
		public static class Filter
		{
			/// <summary>
			/// Get entity filters 
			/// </summary>
			public static Filter.GetResponse Get(API.Common.ApiContext context, Filter.GetRequest request)
			{
				return (Filter.GetResponse)APIRequest(context, "Entity/Filter/Get", request, typeof(Filter.GetResponse));
			}
			
			/// <summary>
			/// Modify filterset operator for entity 
			/// </summary>
			public static void Modify(API.Common.ApiContext context, Filter.ModifyRequest request)
			{
				APIRequest(context, "Entity/Filter/Modify", request);
			}
			
			/// <summary>
			/// Request object for Filter.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;
			}

			/// <summary>
			/// Filter entry of a filter set in Filter.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetResponseFilter
			{
				[JsonProperty()]
				public Guid filterId;

				[JsonProperty()]
				public string type;

				[JsonProperty()]
				public string value;

				[JsonProperty()]
				public string data;

				[JsonProperty(Name = "operator")]
				public int filterOperator;
			}

			/// <summary>
			/// Filter set entry for Filter.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetResponseFilterSet
			{
				[JsonProperty()]
				public Guid filterSetId;

				[JsonProperty()]
				public List<GetResponseFilter> filters = new List<GetResponseFilter>();
			}

			/// <summary>
			/// Response object for Filter.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetResponse : API.Common.ResponseBase
			{
				[JsonProperty(Name = "operator")]
				public FilterSetOperator filterSetOperator;

				[JsonProperty()]
				public List<GetResponseFilterSet> filterSets = new List<GetResponseFilterSet>();
			}

			/// <summary>
			/// Request object for Filter.Modify()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ModifyRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;

				/// <summary>
				/// FilterSetOperator
				/// </summary>
				[JsonProperty()]
				public FilterSetOperator? filterSetOperator;
			}
		}
	}
}
