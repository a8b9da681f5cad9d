using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Portal
	{
		//Gets a list of packages shared with the current user
		public static class Catalog
		{
			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
			{
				[JsonProperty]
				public string text;
				[JsonProperty]
				public bool? active;
				[JsonProperty]
				public int? numResults;
				[JsonProperty]
				public int? categoryId; //Only show packages in this cateogry
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseCategoryEntry
			{
				[JsonProperty]
				public Guid categoryId; //The id of the category
				[JsonProperty]
				public string color; //The color of the category
				[JsonProperty]
				public string name; //The name/label of the category
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid packageId; //The local id of the package
				[JsonProperty]
				public string name; //The display name of the package
				[JsonProperty]
				public string description; //The description text of the package
				[JsonProperty]
				public Guid? icon; //The icon of the package
				[JsonProperty]
				public bool web; //Is the package a web package
				[JsonProperty]
				public Guid? version; //The version id of the package
				[JsonProperty]
				public bool? active; //If the last version is active
				[JsonProperty]
				public ApprovalStatus? status; //The approval status of the last version
				[JsonProperty]
				public int? rating; //The rating of the package
				[JsonProperty]
				public List<ListResponseCategoryEntry> categories = new List<ListResponseCategoryEntry>();
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public List<ListResponseEntry> packages = new List<ListResponseEntry>();
			}
			public static ListResponse List(ApiContext context, ListRequest request)
			{
				return context.manager.Execute<ListResponse>("server/portal/catalog_list", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RequestRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty]
				public string description;
				[JsonProperty]
				public int? position;
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RequestResponse : ResponseBase
			{
				[JsonProperty]
				public bool enabled;
				[JsonProperty]
				public int? position;
				[JsonProperty]
				public ApprovalStatus status;
				[JsonProperty]
				public int? rating; //The global rating of the package version
			}
			public static RequestResponse Get(ApiContext context, RequestRequest request)
			{
				return context.manager.Execute<RequestResponse>("server/portal/catalog_request", request);
			}
		}
	}
}
