/*
 * Defines the payloads for fetching the saved list views of one entity type in the portal; Views
 * hands a ViewsRequest to context.manager.Execute under the entity views route and returns the
 * result typed as ViewsResponse.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Portal
	{
		public static class Entity
		{
			//Portal_entity_views
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ViewsRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public string type; //(user|group|package|...)
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ViewsResponseEntry
			{
				[JsonProperty]
				public Guid viewId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public EntityViewType type;
				[JsonProperty]
				public bool editable;
				/// <summary>
				/// Columns, filter and sort reuse the shared list view types rather than types
				/// declared here.
				/// </summary>
				[JsonProperty]
				public List<List.Column> columns;
				[JsonProperty]
				public API.Common.ListView.Filters filter;
				[JsonProperty]
				public API.Common.ListView.Sort sort;
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ViewsResponse : ResponseBase
			{
				/// <summary>
				/// Starts as an empty list, so a newly constructed response holds no views instead
				/// of null.
				/// </summary>
				[JsonProperty]
				public List<ViewsResponseEntry> views = new List<ViewsResponseEntry>();
			}
			public static ViewsResponse Views(ApiContext context, ViewsRequest request)
			{
				return context.manager.Execute<ViewsResponse>("server/portal/entity/views", request);
			}
		}
	}
}
