using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Portal
	{
		//Functions related to administration of teams
		public static class Team
		{
			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddRequestPrivilege
			{
				[JsonProperty]
				public string identity; //User/group identity
				[JsonProperty]
				public string[] privileges; //Privileges to add
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public string name; //The name of the team
				[JsonProperty]
				public Guid? icon; //The icon of the team
				[JsonProperty]
				public AddRequestPrivilege[] privileges; //Privileges to add
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddResponse : ResponseBase
			{
				[JsonProperty]
				public Guid zoneId; //The id of the new team
			}

			//Function
			public static AddResponse Add(ApiContext context, AddRequest request)
			{
				return context.manager.Execute<AddResponse>("server/portal/team_add", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid zoneId;
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponseEntry
			{
				[JsonProperty]
				public JsonIdentityBase identity;
				[JsonProperty]
				public string[] privileges;
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
			{
				[JsonProperty]
				public string name;
				[JsonProperty]
				public Guid? icon; //The icon of the team
				[JsonProperty]
				public string iconFile;
				[JsonProperty]
				public List<GetResponseEntry> privileges = new List<GetResponseEntry>();
			}

			//Function
			public static GetResponse Get(ApiContext context, GetRequest request)
			{
				return context.manager.Execute<GetResponse>("server/portal/team_get", request);
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid zoneId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public Guid? icon; //The icon of the team
				[JsonProperty]
				public bool add; //The current user is allowed to create teams
				[JsonProperty]
				public bool editable; //The current user is allowed to modify the entry
				[JsonProperty]
				public bool removable; //The current user is allowed to remove the entry
				[JsonProperty]
				public bool rights; //The current user is allowed to modify privileges
				[JsonProperty]
				public bool inherited; //The privileges of this team is inherited from a parent team
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public List<ListResponseEntry> teams = new List<ListResponseEntry>();
			}

			//Function
			public static ListResponse List(ApiContext context)
			{
				return context.manager.Execute<ListResponse>("server/portal/team_list", null);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ModifyRequestPrivilege
			{
				[JsonProperty]
				public string identity; //User/group identity
				[JsonProperty]
				public string[] privileges; //Privileges to add
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ModifyRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid zoneId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string icon;
				[JsonProperty]
				public ModifyRequestPrivilege[] privileges;
			}

			//Function
			public static void Modify(ApiContext context, ModifyRequest request)
			{
				context.manager.Execute("server/portal/team_modify", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid zoneId;
			}

			//Function
			public static void Remove(ApiContext context, RemoveRequest request)
			{
				context.manager.Execute("server/portal/team_remove", request);
			}
		}
	}
}
