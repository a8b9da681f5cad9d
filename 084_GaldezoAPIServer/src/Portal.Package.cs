using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Portal
	{
		//Functions related to user packages
		public static class Package
		{
			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddRequest : RequestBase
			{
				[JsonProperty]
				public Guid? zoneId;
				[JsonProperty]
				public PackageType? type;
				[JsonProperty]
				public Guid? icon;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string path;
				[JsonProperty]
				public string directory;
				[JsonProperty]
				public int? browser;
				[JsonProperty]
				public int? processDisplay;
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddResponse : ResponseBase
			{
				[JsonProperty]
				public Guid packageId; //The unique id of the new package
				[JsonProperty]
				public Guid? version; //The unique id of the first version
				[JsonProperty]
				public bool? enabled; //If the package is automatically enabled
				[JsonProperty]
				public int? position; //If the package is automatically pinned
				[JsonProperty]
				public bool editable; //The current user is allowed to edit the package
				[JsonProperty]
				public bool removable; //The current user is allowed to remove the package
			}

			//Function
			public static AddResponse Add(ApiContext context, AddRequest request)
			{
				return context.manager.Execute<AddResponse>("server/portal/package_add", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AutoLaunchRequest : RequestBase
			{
				[JsonProperty]
				public PackageType? type;
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AutoLaunchResponseEntry
			{
				[JsonProperty]
				public Guid packageId; //The unique id of the package
				[JsonProperty]
				public string name; //The name/label of the package
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AutoLaunchResponse : ResponseBase
			{
				[JsonProperty]
				public List<AutoLaunchResponseEntry> packages = new List<AutoLaunchResponseEntry>();
			}

			//Function
			public static AutoLaunchResponse AutoLaunch(ApiContext context)
			{
				return context.manager.Execute<AutoLaunchResponse>("server/portal/package_autolaunch", null);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				[JsonProperty]
				public Guid packageId;
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponseVersion
			{
				[JsonProperty]
				public Guid packageVersionId; //The local id of the package version
				[JsonProperty]
				public string name; //The name of the version
				[JsonProperty]
				public string description; //The description of the version
				[JsonProperty]
				public DateTime creationTime; //The creation time of the version
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponseMessage
			{
				[JsonProperty]
				public JsonIdentityBase identity;
				[JsonProperty]
				public EntityMessageType type;
				[JsonProperty]
				public DateTime creationTime;
				[JsonProperty]
				public DateTime? modifiedTime;
				[JsonProperty]
				public string title;
				[JsonProperty]
				public string content;
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponseCategory
			{
				[JsonProperty]
				public Guid categoryId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string color;
				[JsonProperty]
				public Guid? icon;
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
			{
				[JsonProperty]
				public PackageType? type; //The type of the package
				[JsonProperty]
				public bool? web; //The content of the package is a web application
				[JsonProperty]
				public bool? active; //Allow user to request the package
				[JsonProperty]
				public bool? removable; //The user is allowed to remove it
				[JsonProperty]
				public ApprovalStatus? status; //The status of the package
				[JsonProperty]
				public string name; //The display name of the package
				[JsonProperty]
				public string altName; //The predefined display name of the package
				[JsonProperty]
				public string description; //The description of the package
				[JsonProperty]
				public string creationTime; //The creation time of the package
				[JsonProperty]
				public int? rating; //The global rating of the package
				[JsonProperty]
				public int? personalRating; //The personal rating of the package
				[JsonProperty]
				public Guid? icon; //The package icon
				[JsonProperty]
				public string iconFile;
				[JsonProperty]
				public string path;
				[JsonProperty]
				public string directory;
				[JsonProperty]
				public int? browser;
				[JsonProperty]
				public int? processDisplay;
				[JsonProperty]
				public GetResponseVersion version;
				[JsonProperty]
				public List<GetResponseCategory> categories;
				[JsonProperty]
				public List<GetResponseMessage> messages;
			}

			//Function
			public static GetResponse Get(ApiContext context, GetRequest request)
			{
				return context.manager.Execute<GetResponse>("server/portal/package_get", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class LaunchRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class LaunchResponse : ResponseBase
			{
				[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
				public Guid? credentialId;
				[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
				public int credentialState;
				[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
				public string action;
				[JsonProperty]
				public string path;
				[JsonProperty]
				public int display;
			}

			//Function
			public static LaunchResponse Launch(ApiContext context, LaunchRequest request)
			{
				return context.manager.Execute<LaunchResponse>("server/portal/package_launch", request);
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseCategoryEntry
			{
				[JsonProperty]
				public Guid categoryId;
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid packageId; //The unique id of the package
				[JsonProperty]
				public Guid? zoneId; //(Team only) The id of the team the package originates
				[JsonProperty]
				public string name; //The name/label of the package
				[JsonProperty]
				public string altName; //The alternative name/lable of the package
				[JsonProperty]
				public Guid? icon; //The icon of the package
				[JsonProperty]
				public bool enabled; //If the package is enabled for the current user
				[JsonProperty]
				public bool autoLaunch; //If the package should automatically be launched at startup
				[JsonProperty]
				public bool favorite; //If the package is considered a favorite one
				[JsonProperty]
				public bool web; //The package content is a web application
				[JsonProperty]
				public Guid? version; //The unique local id of the latest version of the package
				[JsonProperty(Name = "new")]
				public bool @new; //The version is new
				[JsonProperty]
				public ApprovalStatus status; //The approval status of the latest version of the package
				[JsonProperty]
				public int position; //The position of the package on the package page
				[JsonProperty]
				public bool editable; //The current user is allowed to modify the metadata of the package
				[JsonProperty]
				public bool removable; //The current user is allowed to remove the package
				[JsonProperty]
				public int? rating; //The global rating of the package version
				[JsonProperty]
				public List<ListResponseCategoryEntry> categories = new List<ListResponseCategoryEntry>();
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public List<ListResponseEntry> packages = new List<ListResponseEntry>();
			}

			//Function
			public static ListResponse List(ApiContext context)
			{
				return context.manager.Execute<ListResponse>("server/portal/package_list", null);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ModifyRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty]
				public Guid? zoneId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string icon;
				[JsonProperty]
				public string path;
				[JsonProperty]
				public string directory;
				[JsonProperty]
				public int? browser;
				[JsonProperty]
				public int? processDisplay;
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ModifyResponse : ResponseBase
			{
				[JsonProperty]
				public Guid? version; //The unique id of the new version
				[JsonProperty]
				public bool editable; //The current user is allowed to modify the metadata of the newly created package version
				[JsonProperty]
				public bool removable; //The current user is allowed to remove the package
			}

			//Function
			public static ModifyResponse List(ApiContext context, ModifyRequest request)
			{
				return context.manager.Execute<ModifyResponse>("server/portal/package_modify", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class MoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId; //The unique id of the package
				[JsonProperty(Required = true)]
				public int position; //The new position of package on the package page
			}

			//Function
			public static void Move(ApiContext context, MoveRequest request)
			{
				context.manager.Execute("server/portal/package_move", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
			}

			//Function
			public static void Remove(ApiContext context, RemoveRequest request)
			{
				context.manager.Execute("server/portal/package_remove", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ReportRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty]
				public Guid? taskId;
				[JsonProperty]
				public string message; //(Default = "Reported by user")
			}

			//Function
			public static void Report(ApiContext context, ReportRequest request)
			{
				context.manager.Execute("server/portal/package_report", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ReviewRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty]
				public string title;
				[JsonProperty(Required = true)]
				public string content;
			}

			public static void Report(ApiContext context, ReviewRequest request)
			{
				context.manager.Execute("server/portal/package_review", request);
			}

			//Request
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class StateRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public bool? autoLaunch;
				[JsonProperty]
				public bool? favorite;
			}

			//Response
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class StateResponse : ResponseBase
			{
				[JsonProperty]
				public string name; //(only if requested name does not exist) The actual name used
			}

			//Function
			public static StateResponse List(ApiContext context, StateRequest request)
			{
				return context.manager.Execute<StateResponse>("server/portal/package_state", request);
			}
		}
	}
}
