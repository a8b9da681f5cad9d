/*
 * Defines the payloads for managing the toolbar items of the user hub, each addressed by a type
 * string plus an entity string. Add, List, Move and Remove each pass their request to
 * context.manager.Execute under a viewbar route; Add and List return typed responses, while Move
 * and Remove return nothing. List takes no request object and sends null.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Portal
	{
		//Functions related to toolbar icons in the user hub
		public static class ViewBar
		{
			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddRequest : RequestBase
			{
				/// <summary>
				/// Type and entity together identify the item; Move and Remove take the same pair
				/// to address it.
				/// </summary>
				[JsonProperty(Required = true)]
				public string type; //(user|group|package|...)
				[JsonProperty(Required = true)]
				public string entity;
				/// <summary>
				/// Optional here; the slot actually used comes back in AddResponse.position.
				/// </summary>
				[JsonProperty]
				public int? position;
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddResponse : ResponseBase
			{
				[JsonProperty]
				public int position;
			}

			//Function
			public static AddResponse Add(ApiContext context, AddRequest request)
			{
				return context.manager.Execute<AddResponse>("server/portal/viewbar_add", request);
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public string type;
				[JsonProperty]
				public string entity;
				[JsonProperty]
				public int position;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string color;
				[JsonProperty]
				public Guid? icon;
				[JsonProperty]
				public bool add; //The entry can be removed
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				/// <summary>
				/// Begins empty, so a new response holds no items rather than null.
				/// </summary>
				[JsonProperty]
				public List<ListResponseEntry> items = new List<ListResponseEntry>();
			}

			//Function
			public static ListResponse List(ApiContext context)
			{
				return context.manager.Execute<ListResponse>("server/portal/viewbar_list", null);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class MoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public string type; //(user|group|package|...)
				[JsonProperty(Required = true)]
				public string entity;
				/// <summary>
				/// Required here, unlike the optional position on AddRequest.
				/// </summary>
				[JsonProperty(Required = true)]
				public int position; //The new position (0=left)
			}

			//Function
			public static void Move(ApiContext context, MoveRequest request)
			{
				context.manager.Execute("server/portal/viewbar_move", request);
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				/// <summary>
				/// No position is sent; the type and entity pair alone names the item to drop.
				/// </summary>
				[JsonProperty(Required = true)]
				public string type; //(user|group|package|...)
				[JsonProperty(Required = true)]
				public string entity;
			}

			//Function
			public static void Remove(ApiContext context, RemoveRequest request)
			{
				context.manager.Execute("server/portal/viewbar_remove", request);
			}
		}
	}
}
