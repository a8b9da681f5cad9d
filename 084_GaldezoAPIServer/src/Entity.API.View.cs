using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Entity
	{
		/// <summary>
		/// Entity view are used for list condition within APIs 
		/// </summary>
		public static class View
		{
			/// <summary>
			/// Creates a new entity view 
			/// </summary>
			public static View.AddResponse Add(API.Common.ApiContext context, View.AddRequest request)
			{
				return (View.AddResponse)APIRequest(context, "Entity/View/Add", request, typeof(View.AddResponse));
			}
			
			/// <summary>
			/// Performs a deep copy of supplied view 
			/// </summary>
			public static View.CopyResponse Copy(API.Common.ApiContext context, View.CopyRequest request)
			{
				return (View.CopyResponse)APIRequest(context, "Entity/View/Copy", request, typeof(View.CopyResponse));
			}
			
			/// <summary>
			/// Get details about an entity view 
			/// </summary>
			public static View.GetResponse Get(API.Common.ApiContext context, View.GetRequest request)
			{
				return (View.GetResponse)APIRequest(context, "Entity/View/Get", request, typeof(View.GetResponse));
			}
			
			/// <summary>
			/// List entity views matching conditions 
			/// </summary>
			public static View.ListResponse List(API.Common.ApiContext context, View.ListRequest request)
			{
				return (View.ListResponse)APIRequest(context, "Entity/View/List", request, typeof(View.ListResponse));
			}
			
			/// <summary>
			/// Modify an entity view. 
			/// </summary>
			public static View.ModifyResponse Modify(API.Common.ApiContext context, View.ModifyRequest request)
			{
				return (View.ModifyResponse)APIRequest(context, "Entity/View/Modify", request, typeof(View.ModifyResponse));
			}
			
			/// <summary>
			/// Removes a view 
			/// </summary>
			public static View.RemoveResponse Remove(API.Common.ApiContext context, View.RemoveRequest request)
			{
				return (View.RemoveResponse)APIRequest(context, "Entity/View/Remove", request, typeof(View.RemoveResponse));
			}
			
			/// <summary>
			/// Request object for View.Add()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class AddRequest : RequestBase
			{
				/// <summary>
				/// Name
				/// </summary>
				[JsonProperty(Required = true)]
				public string name;

				/// <summary>
				/// Description
				/// </summary>
				[JsonProperty()]
				public string description;

				/// <summary>
				/// Type
				/// </summary>
				[JsonProperty(Required = true)]
				public EntityViewType type;

				/// <summary>
				/// Listable entity type
				/// </summary>
				[JsonProperty(Required = true)]
				public string entityType;

				/// <summary>
				/// List of columns
				/// </summary>
				[JsonProperty()]
				public List<List.Column> columns;

				/// <summary>
				/// Filters JsonListViewFilters
				/// </summary>
				[JsonProperty()]
				public API.Common.ListView.Filters filter;

				/// <summary>
				/// Sort JsonListViewFilters
				/// </summary>
				[JsonProperty()]
				public API.Common.ListView.Sort sort;
			}

			/// <summary>
			/// Response object for View.Add()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class AddResponse : API.Common.ResponseBase
			{
				/// <summary>
				/// EntityViewId of created view 
				/// </summary>
				[JsonProperty()]
				public Guid entityViewId;
			}

			/// <summary>
			/// Request object for View.Copy()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class CopyRequest : RequestBase
			{
				/// <summary>
				/// Source view EntityViewId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityViewId;

				/// <summary>
				/// Destinantion view type
				/// </summary>
				[JsonProperty(Required = true)]
				public EntityViewType type;

				/// <summary>
				/// Optional name of destination view name. If not supplied, current name of source view will be used.
				/// </summary>
				[JsonProperty()]
				public string name;
			}

			/// <summary>
			/// Response object for View.Copy()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class CopyResponse : API.Common.ResponseBase
			{
				/// <summary>
				/// EntityViewId of copy
				/// </summary>
				[JsonProperty()]
				public Guid entityViewId;
			}

			/// <summary>
			/// Request object for View.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetRequest : RequestBase
			{
				/// <summary>
				/// Entity view id
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityViewId;
			}

			/// <summary>
			/// Response object for View.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetResponse : API.Common.ResponseBase
			{
				/// <summary>
				/// Name
				/// </summary>
				[JsonProperty()]
				public string name;

				/// <summary>
				/// Description
				/// </summary>
				[JsonProperty()]
				public string description;

				/// <summary>
				/// Type
				/// </summary>
				[JsonProperty()]
				public EntityViewType type;

				/// <summary>
				/// Listable entity type
				/// </summary>
				[JsonProperty()]
				public string entityType;

				/// <summary>
				/// List of columns
				/// </summary>
				[JsonProperty()]
				public List<List.Column> columns;

				/// <summary>
				/// Filters JsonListViewFilters
				/// </summary>
				[JsonProperty()]
				public API.Common.ListView.Filters filter;

				/// <summary>
				/// Sort JsonListViewFilters
				/// </summary>
				[JsonProperty()]
				public API.Common.ListView.Sort sort;
			}

			/// <summary>
			/// Request object for View.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListRequest : List.Request
			{
			}

			/// <summary>
			/// Response entry for View.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponseEntry
			{
				[JsonProperty()]
				public Guid entityViewId;

				[JsonProperty()]
				public string name;

				[JsonProperty()]
				public EntityViewType type;

				[JsonProperty()]
				public string entityType;
			}

			/// <summary>
			/// Response object for View.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponse : API.Common.ResponseBase
			{
				[JsonProperty()]
				public int count;

				[JsonProperty()]
				public List<ListResponseEntry> views = new List<ListResponseEntry>();
			}

			/// <summary>
			/// Request object for View.Modify()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ModifyRequest : RequestBase
			{
				/// <summary>
				/// EntityViewId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityViewId;

				/// <summary>
				/// Name
				/// </summary>
				[JsonProperty()]
				public string name;

				/// <summary>
				/// Description
				/// </summary>
				[JsonProperty()]
				public string description;

				/// <summary>
				/// List of columns
				/// </summary>
				[JsonProperty()]
				public List<List.Column> columns;

				/// <summary>
				/// Filters JsonListViewFilters
				/// </summary>
				[JsonProperty()]
				public API.Common.ListView.Filters filter;

				/// <summary>
				/// Sort JsonListViewFilters
				/// </summary>
				[JsonProperty()]
				public API.Common.ListView.Sort sort;
			}

			/// <summary>
			/// Response object for View.Modify()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ModifyResponse : API.Common.ResponseBase
			{
			}

			/// <summary>
			/// Request object for View.Remove()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class RemoveRequest : RequestBase
			{
				/// <summary>
				/// EntityViewId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityViewId;
			}

			/// <summary>
			/// Response object for View.Remove()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class RemoveResponse : API.Common.ResponseBase
			{
			}
		}
	}
}
