using System;
using System.Collections.Concurrent;
namespace Galdezo.API.Server
{
	using System;
	using System.Linq;
	using System.Net.Http;
	using System.Collections.Generic;
	using Galdezo.API.Common;
	using Galdezo.Json;
	using Galdezo.Cache;
	using System.Collections.Concurrent;

	public static class Resource
	{
		/// <summary>
		/// Retrieves the configuration settings for a resource.
		/// </summary>
		public static ConfigResponse Template(ApiContext context, ConfigRequest request)
		{
			return (ConfigResponse)ApiClient.Call(context, Strings.Get("", 59080), request, typeof(ConfigResponse), null);
		}

		/// <summary>
		/// Adds or modifies one or more resources.
		/// </summary>
		public static CreateResponse Create(ApiContext context, CreateRequest request)
		{
			return (CreateResponse)ApiClient.Call(context, Strings.Get("", 58984), request, typeof(CreateResponse), null);
		}

		/// <summary>
		/// Retrieves information about a specific resource.
		/// </summary>
		public static GetResponse Get(ApiContext context, GetRequest request)
		{
			return (GetResponse)ApiClient.Call(context, Strings.Get("", 58366), request, typeof(GetResponse), null);
		}

		/// <summary>
		/// Retrieves all resources found by a connector.
		/// </summary>
		public static ListResponse List(ApiContext context, ListRequest request)
		{
			return (ListResponse)ApiClient.Call(context, Strings.Get("", 59257), request, typeof(ListResponse), null);
		}

		/// <summary>
		/// Retrieves all update candidates found by a connector.
		/// </summary>
		public static UpdatesResponse Updates(ApiContext context, UpdatesRequest request)
		{
			return (UpdatesResponse)ApiClient.Call(context, Strings.Get("", 63645), request, typeof(UpdatesResponse), null);
		}

		/// <summary>
		/// A request to retrieve configurations for a resource.
		/// </summary>
		/// <remarks>
		/// Retrieves setup setting for a resource (used when creating or changing resource).
		/// *Source: [Manager] [Galdezo.Server.dll:API.ResourceTemplate]*
		/// </remarks>
		[JsonObject]
		public class ConfigRequest : RequestBase
		{
			/// <summary>
			/// Identifier of the resource.
			/// </summary>
			[JsonProperty(Required = true)]
			public string resourceId;

			/// <summary>
			/// Pacakge identifier, if part of a pacakge.
			/// </summary>
			[JsonProperty]
			public Guid? packageId;
		}

		[JsonObject]
		public class ConfigResponseSetting
		{
			/// <summary>
			/// A flag indicating if this setting can be checked.
			/// </summary>
			[JsonProperty]
			public Boolean checkable;

			/// <summary>
			/// A flag indicating if this setting is checked. (Only relevant if checkable is set to true)
			/// </summary>
			[JsonProperty]
			public Boolean @checked;

			/// <summary>
			/// A description of the setting.
			/// </summary>
			[JsonProperty]
			public string description;

			/// <summary>
			/// A unique identifier for this setting.
			/// </summary>
			[JsonProperty]
			public string id;

			/// <summary>
			/// Relevant for comboboxes - defines which values should be available to combobox
			/// </summary>
			[JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
			public string[] items;

			/// <summary>
			/// A friendly name of the setting.
			/// </summary>
			[JsonProperty]
			public string name;

			/// <summary>
			/// A flag indicating whether this setting should be read only.
			/// </summary>
			[JsonProperty]
			public Boolean readOnly;

			/// <summary>
			/// Name of the tab this parameter is associated with.
			/// </summary>
			[JsonProperty]
			public string tab;

			/// <summary>
			/// The setting type that determines how the user can input the setting. The following types are available
			/// boolean: parameter should be interpreted as a boolean;
			/// combobox: User have to select a value from  a drop-down list (defined under "items" attribute) 
			/// number: parameter should be interpreted as a number;
			/// string: parameter should be interpreted as a string;
			/// encrypted: parameter should be interpreted as a string but encrypted upon saving .
			/// </summary>
			[JsonProperty]
			public string type;

			/// <summary>
			/// JavaScript based boolean method used to determine if the setting has an acceptable value.
			/// </summary>
			[JsonProperty]
			public string validate;

			/// <summary>
			/// String with error message if validation is not passing *
			/// </summary>
			[JsonProperty]
			public string validateError;

			/// <summary>
			/// A default value for the setting.
			/// </summary>
			[JsonProperty]
			public string value;
		}

		/// <summary>
		/// A response returning configuration for a resource.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.ResourceTemplate]*
		/// </remarks>
		[JsonObject]
		public class ConfigResponse : ResponseBase
		{
			/// <summary>
			/// List of settings of this resources.
			/// </summary>
			[JsonProperty]
			public List<ConfigResponseSetting> settings;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class CreateRequestSetting
		{
			/// <summary>
			/// Setting identifier.
			/// </summary>
			[JsonProperty(Required = true)]
			public string id;

			/// <summary>
			/// Setting state.
			/// </summary>
			[JsonProperty]
			public Boolean @checked;

			/// <summary>
			/// Setting value.
			/// </summary>
			[JsonProperty(Required = true)]
			public string value;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class CreateRequestItem
		{
			/// <summary>
			/// Resource identifier.
			/// </summary>
			[JsonProperty(Required = true)]
			public string resourceId;

			/// <summary>
			/// Package identifier.
			/// </summary>
			[JsonProperty]
			public Guid? packageId;

			/// <summary>
			/// Name of resources.
			/// </summary>
			[JsonProperty]
			public string name;

			/// <summary>
			/// List of resource settings.
			/// </summary>
			[JsonProperty]
			public CreateRequestSetting[] settings;
		}

		/// <summary>
		/// A request to add ore more resources.
		/// </summary>
		/// <remarks>
		/// *Note: This request returns immediately as this is an asynchronous operation*
		/// *Note: For single instance resources, if a resource already exists, it will be modified*
		/// *Source: [Manager] [Galdezo.Server.dll:API.Resource]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class CreateRequest : List.Request
		{
			/// <summary>
			/// List of resources to add or modify.
			/// </summary>
			[JsonProperty]
			public CreateRequestItem[] items;

			/// <summary>
			/// List of entitlements to add.
			/// </summary>
			[JsonProperty]
			public CreateRequestEntitlement[] entitlements;

			[JsonProperty]
			public ConnectorPackageType type;

			/// <summary>
			/// A flag noting if entitlements should be removed and ensured to match those specified.
			/// </summary>
			[JsonProperty]
			public Boolean syncEntitlements;

			[JsonProperty]
			public Boolean update = true;

			[JsonProperty]
			public Boolean commit = true;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class CreateRequestEntitlement
		{
			/// <summary>
			/// Identifier of entitlement receivce.
			/// </summary>
			[JsonProperty]
			public string identity;

			[JsonProperty]
			public Common.EntitlementEvents events;

			[JsonProperty]
			public Common.EntitlementIcons icons;

			[JsonProperty]
			public Boolean approver;

			[JsonProperty]
			public EntitlementPublishType publish = EntitlementPublishType.Once;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class CreateResponseItem : ResponseBase
		{
			/// <summary>
			/// Resource identifier.
			/// </summary>
			[JsonProperty]
			public string resourceId;

			/// <summary>
			/// Task identifier.
			/// </summary>
			[JsonProperty]
			public Guid taskId;
		}

		/// <summary>
		/// A response to the add request.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Resource]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class CreateResponse : ResponseBase
		{
			/// <summary>
			/// List of resources that are to be added.
			/// </summary>
			[JsonProperty]
			public List<CreateResponseItem> items;
		}

		/// <summary>
		/// A request to retrieve information about a specific resource.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Resource]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class GetRequest : List.Request
		{
			/// <summary>
			/// Resource identifier.
			/// </summary>
			[JsonProperty(Required = true)]
			public string resourceId;
		}

		/// <summary>
		/// A request to retrieve information on a resource.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Resource]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase
		{
			/// <summary>
			/// Resource name.
			/// </summary>
			[JsonProperty]
			public string name;
			
			/// <summary>
			/// Resource state.
			/// </summary>
			[JsonProperty]
			public ResourceState state;
			
			/// <summary>
			/// A plugin specific type discriminator.
			/// </summary>
			[JsonProperty]
			public string type;

			/// <summary>
			/// Resource manufacturer.
			/// </summary>
			[JsonProperty]
			public string manufacturer;
			
			/// <summary>
			/// A version in-formation of the resource.
			/// </summary>
			[JsonProperty]
			public string version;
			
			/// <summary>
			/// Release date of the resource.
			/// </summary>
			[JsonProperty]
			public DateTime? releaseDate;
		}

		/// <summary>
		/// A request to retrieve all resources found by a connector.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Resource]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class ListRequest : List.Request
		{
			/// <summary>
			/// Connector identifier.
			/// </summary>
			[JsonProperty(Required = true)]
			public Guid connectorId;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			/// <summary>
			/// Resource identifier.
			/// </summary>
			[JsonProperty]
			public string resourceId;
			
			/// <summary>
			/// Name of resources.
			/// </summary>
			[JsonProperty]
			public string name;
			
			/// <summary>
			/// Resource state.
			/// </summary>
			[JsonProperty]
			public ResourceState state;
			
			/// <summary>
			/// A plugin specific type discriminator.
			/// </summary>
			[JsonProperty]
			public string type;

			/// <summary>
			/// Resource manufacturer.
			/// </summary>
			[JsonProperty]
			public string manufacturer;
			
			/// <summary>
			/// A version in-formation of the resource.
			/// </summary>
			[JsonProperty]
			public string version;
			
			/// <summary>
			/// Release date of the resource.
			/// </summary>
			[JsonProperty]
			public DateTime? releaseDate;
		}

		/// <summary>
		/// A response with a list of resources.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Resource]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase
		{
			/// <summary>
			/// Total resources found.
			/// </summary>
			[JsonProperty]
			public Int32 count;

			/// <summary>
			/// List of resources.
			/// </summary>
			[JsonProperty]
			public List<ListResponseEntry> items = new List<ListResponseEntry>();
		}

		/// <summary>
		/// A request to retrieve all update candidates found by a connector.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Resource]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class UpdatesRequest : List.Request
		{
			/// <summary>
			/// Connector identifier.
			/// </summary>
			[JsonProperty(Required = true)]
			public Guid connectorId;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class UpdatesResponseEntry
		{
			/// <summary>
			/// Identifier of package this update regards.
			/// </summary>
			[JsonProperty]
			public Guid packageId;

			/// <summary>
			/// Name of package this updates regards.
			/// </summary>
			[JsonProperty]
			public string packageName;

			/// <summary>
			/// Identifier of new package icon.
			/// </summary>
			[JsonProperty]
			public Guid? icon;

			/// <summary>
			/// Identifier of resource received.
			/// </summary>
			[JsonProperty]
			public string resourceId;
			
			/// <summary>
			/// Name of resources received.
			/// </summary>
			[JsonProperty]
			public string resourceName;
			
			/// <summary>
			/// New version of the resource.
			/// </summary>
			[JsonProperty]
			public string version;
			
			/// <summary>
			/// Release date of the new version.
			/// </summary>
			[JsonProperty]
			public DateTime? releaseDate;
		}
		
		/// <summary>
		/// A response with a list of resource update candidates.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Resource]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class UpdatesResponse : ResponseBase
		{
			/// <summary>
			/// Total resources found.
			/// </summary>
			[JsonProperty]
			public Int32 count;

			[JsonProperty]
			public List<UpdatesResponseEntry> items = new List<UpdatesResponseEntry>();
		}
	}
}
