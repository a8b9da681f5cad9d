namespace Galdezo.API.Server
{
	using System;
	using System.Net.Http;
	using System.Collections.Generic;
	using Galdezo.API.Common;
	using Galdezo.Json;
	using Galdezo.Cache;
	using System.Collections.Concurrent;

	public static class Search
	{
		/// <summary>
		/// Starts a search.
		/// </summary>
		public static StartResponse Start(ApiContext context, StartRequest request)
		{
			return (StartResponse)ApiClient.Call(context, Strings.Get("", 61188), request, typeof(StartResponse), null);
		}

		/// <summary>
		/// A request to search.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Search]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class StartRequest : RequestBase
		{
			/// <summary>
			/// Serch string
			/// </summary>
			[JsonProperty]
			public string text;

			/// <summary>
			/// Number of results to be returned
			/// </summary>
			[JsonProperty]
			public Int32? numResults = null;

			/// <summary>
			/// Include catalog packages
			/// </summary>
			[JsonProperty]
			public Boolean catalog = true;

			/// <summary>
			/// Include portal packages
			/// </summary>
			[JsonProperty]
			public Boolean portal = true;

			/// <summary>
			/// Include AD contacts
			/// </summary>
			[JsonProperty]
			public Boolean addressBook = true;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class StartResponseCategoryEntry
		{
			/// <summary>
			/// Category identifier.
			/// </summary>
			[JsonProperty]
			public Guid categoryId;

			/// <summary>
			/// Color of category if supported
			/// </summary>
			[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
			public string color;

			/// <summary>
			/// Name of cateogry (optional to continue support backwards - use categoryId to get name)
			/// </summary>
			[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
			public string name;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class StartResponseContact
		{
			[JsonProperty]
			public IdentityType type;

			[JsonProperty]
			public string id;

			[JsonProperty]
			public string name;

			[JsonProperty]
			public string displayName;

			[JsonProperty]
			public string jobTitle;

			[JsonProperty]
			public string company;

			[JsonProperty]
			public string mail;

			[JsonProperty]
			public string phone;

			[JsonProperty]
			public string mobile;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class StartResponseCatalog
		{
			[JsonProperty]
			public Guid packageId;

			[JsonProperty]
			public string name;

			[JsonProperty]
			public Guid? icon;

			[JsonProperty]
			public Boolean web;

			[JsonProperty]
			public Guid? version;

			[JsonProperty]
			public Boolean? active;

			[JsonProperty]
			public ApprovalStatus? status;

			[JsonProperty]
			public int? rating;

			[JsonProperty]
			public List<StartResponseCategoryEntry> categories = new List<StartResponseCategoryEntry>();
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class StartResponsePackage
		{
			[JsonProperty]
			public Guid packageId;

			[JsonProperty]
			public Guid? zoneId;

			[JsonProperty]
			public string name;

			[JsonProperty]
			public string altName;

			[JsonProperty]
			public Guid? icon;

			[JsonProperty]
			public Boolean enabled;

			[JsonProperty]
			public Boolean autoLaunch;

			[JsonProperty]
			public Boolean favorite;

			[JsonProperty]
			public Boolean web;

			[JsonProperty]
			public Guid? version;

			[JsonProperty(Name = "new")]
			public Boolean @new;

			[JsonProperty]
			public ApprovalStatus status;

			[JsonProperty]
			public Int32 position;

			[JsonProperty]
			public Boolean editable;

			[JsonProperty]
			public Boolean removable;

			[JsonProperty]
			public int? rating;

			[JsonProperty]
			public List<StartResponseCategoryEntry> categories = new List<StartResponseCategoryEntry>();
		}

		/// <summary>
		/// A response to the search request.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Search]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class StartResponse : ResponseBase
		{
			[JsonProperty]
			public List<StartResponseCatalog> catalog = new List<StartResponseCatalog>();

			[JsonProperty]
			public List<StartResponsePackage> portal = new List<StartResponsePackage>();
			
			[JsonProperty]
			public List<StartResponseContact> addressBook = new List<StartResponseContact>();
		}
	}
}
