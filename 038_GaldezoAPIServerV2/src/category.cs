/*
 * Wraps remote calls that add, read, list, change and remove categories, and one that lists the
 * packages in a category, and defines their JSON-attributed request and response classes. Add, Get
 * and both List methods call ApiCall.Invoke with the expected response type and cast the result,
 * while Modify and Remove call ApiCall.Execute and return nothing. The categoryId returned in
 * AddResponse is the key that Get, Modify, Remove and Package.List take.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.API.Server.V2;

namespace Galdezo.API.Server.V2
{
	public static class Category
	{
		#region public static AddResponse Add(ApiContext context, AddRequest request)

		/// <summary>
		/// No field of AddRequest is marked Required, unlike every request here that carries a
		/// categoryId.
		/// </summary>
		public static AddResponse Add(ApiContext context, AddRequest request) { return (AddResponse)ApiCall.Invoke(context, "WaveGuard.v3.0.0.2629/lib/ssleay32.dll", request, typeof(Category.AddResponse), null, false); }
		#endregion


		#region public static GetResponse Get(ApiContext context, GetRequest request)

		public static GetResponse Get(ApiContext context, GetRequest request) { return (GetResponse)ApiCall.Invoke(context, "Galdezo.API.Server.V2.dll", request, typeof(Category.GetResponse), null, false); }
		#endregion


		#region public static ListResponse List(ApiContext context, ListRequest request)

		/// <summary>
		/// Takes the nested ListRequest, which derives from List.Request instead of RequestBase and
		/// adds a text field. The response pairs a count with the list of entries.
		/// </summary>
		public static ListResponse List(ApiContext context, ListRequest request) { return (ListResponse)ApiCall.Invoke(context, "Galdezo.API.Server.V2.dll", request, typeof(Category.ListResponse), null, false); }
		#endregion


		#region public static void Modify(ApiContext context, ModifyRequest request)

		public static void Modify(ApiContext context, ModifyRequest request) { ApiCall.Execute(context, "WaveGuard.v3.0.0.2629/lib/ssleay32.dll", request, null); }
		#endregion


		#region public static void Remove(ApiContext context, RemoveRequest request)

		public static void Remove(ApiContext context, RemoveRequest request) { ApiCall.Execute(context, "Galdezo.API.Server.V2.dll", request, null); }
		#endregion


		#region AddRequest
		[JsonObject(MemberSerialization.OptIn)]
		public class AddRequest : RequestBase
		{
			[JsonProperty]
			public String name;

			[JsonProperty]
			public String description;

			[JsonProperty]
			public String color;

			/// <summary>
			/// Nullable, so a category can be added without an icon Guid.
			/// </summary>
			[JsonProperty]
			public Guid? icon;
		}
		#endregion


		#region AddResponse
		[JsonObject(MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase
		{
			[JsonProperty]
			public Guid categoryId;
		}
		#endregion


		#region GetRequest
		[JsonObject(MemberSerialization.OptIn)]
		public class GetRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid categoryId;
		}
		#endregion


		#region GetResponse
		/// <summary>
		/// Adds iconFile next to the icon Guid, while list entries carry only the Guid.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase
		{
			[JsonProperty]
			public String name;

			[JsonProperty]
			public String description;

			[JsonProperty]
			public String color;

			[JsonProperty]
			public Guid? icon;

			[JsonProperty]
			public String iconFile;
		}
		#endregion


		#region ListRequest
		[JsonObject(MemberSerialization.OptIn)]
		public class ListRequest : List.Request
		{
			[JsonProperty]
			public String text;
		}
		#endregion


		#region ListResponseEntry
		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			[JsonProperty]
			public Guid categoryId;

			[JsonProperty]
			public String name;

			[JsonProperty]
			public String description;

			[JsonProperty]
			public String color;

			[JsonProperty]
			public Guid? icon;
		}
		#endregion


		#region ListResponse
		/// <summary>
		/// categories starts as an empty list, so a constructed response shows no entries rather
		/// than null.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase
		{
			[JsonProperty]
			public int count;

			[JsonProperty]
			public List<ListResponseEntry> categories = new List<ListResponseEntry>();
		}
		#endregion


		#region ModifyRequest
		/// <summary>
		/// Only categoryId is marked Required, and the other fields stay null until the caller sets
		/// them.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid categoryId;

			[JsonProperty]
			public String name;

			[JsonProperty]
			public String description;

			[JsonProperty]
			public String color;

			[JsonProperty]
			public String icon;
		}
		#endregion


		#region RemoveRequest
		[JsonObject(MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid categoryId;
		}
		#endregion


		#region Package
		/// <summary>
		/// Inside Package, ListRequest, ListResponseEntry and ListResponse resolve to the nested
		/// types below and hide Category's types of the same names. As a result, Package.List takes
		/// a categoryId rather than a text field.
		/// </summary>
		public static class Package
		{
			#region public static ListResponse List(ApiContext context, ListRequest request)

			public static ListResponse List(ApiContext context, ListRequest request) { return (ListResponse)ApiCall.Invoke(context, "WaveGuard.v3.0.0.2629/lib/ssleay32.dll", request, typeof(Category.Package.ListResponse), null, false); }
			#endregion


			#region ListRequest
			[JsonObject(MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid categoryId;
			}
			#endregion


			#region ListResponseEntry
			/// <summary>
			/// One package per entry, with its Guid, an optional icon Guid and a name.
			/// </summary>
			[JsonObject(MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid packageId;

				[JsonProperty]
				public Guid? icon;

				[JsonProperty]
				public String name;
			}
			#endregion


			#region ListResponse
			[JsonObject(MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public List<ListResponseEntry> packages = new List<ListResponseEntry>();
			}
			#endregion
		}
		#endregion
	}
}
