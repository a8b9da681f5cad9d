/*
 * Exposes the server API's package operations as static calls. Each call method passes its request
 * object and a fixed numeric code to ApiContext.MakeRequest. Methods with a reply also pass the
 * reply type and cast the returned object to it. The nested classes Category, Entitlement and
 * Snapshot follow the same pattern and declare their own request and response classes, some with
 * the same names as the outer ones. Request and response classes only hold fields for JSON,
 * deriving from RequestBase or ResponseBase, with entry classes for list items. Nothing here keeps
 * state between calls: everything a call needs comes from the passed context and request.
 */
using System;
using System.Collections.Generic;

using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
	/// <summary>
	/// Holds no fields, and every method only forwards to the context. Nothing here checks the
	/// request or catches failures, so whatever MakeRequest throws reaches the caller unchanged.
	/// </summary>
	public static class Package
	{
		#region -- API Call Functions --

		/**
		* This function adds a package.
		*/
		public static AddResponse Add(ApiContext context, AddRequest request)
		{
			// The cast expects MakeRequest to return an AddResponse. Any other non-null object
			// throws InvalidCastException at this line, while a null result passes through as
			// null.
			return (AddResponse) context.MakeRequest(String.Empty, 63250, request, typeof(AddResponse));
		}

		/**
		* This function copies a package.
		*/
		public static CopyResponse Copy(ApiContext context, CopyRequest request)
		{
			// Uses the same pattern as Add with CopyResponse as the reply type; note that
			// CopyResponse.packageId is a plain Guid, whereas AddResponse.packageId is nullable.
			return (CopyResponse) context.MakeRequest(String.Empty, 63295, request, typeof(CopyResponse));
		}

		/**
		* This function gets data of a package.
		*/
		public static GetResponse Get(ApiContext context, GetRequest request)
		{
			// Takes the outer GetRequest, which holds only a packageId. Inside Entitlement and
			// Snapshot the name GetRequest means their own nested classes instead.
			return (GetResponse) context.MakeRequest(String.Empty, 57988, request, typeof(GetResponse));
		}

		/**
		* This function returns a list of packages.
		*/
		public static ListResponse List(ApiContext context, ListRequest request)
		{
			// The request type derives from List.Request instead of RequestBase, so it also
			// carries whatever that base type declares.
			return (ListResponse) context.MakeRequest(String.Empty, 57625, request, typeof(ListResponse));
		}

		/**
		* This function modifies the data of a package.
		*/
		public static void Modify(ApiContext context, ModifyRequest request)
		{
			// Calls the overload without a reply type and discards the return value, so the caller
			// gets nothing back and sees a failure only as an exception from MakeRequest.
			context.MakeRequest(String.Empty, 62657, request);
		}

		/**
		* This function removes a package.
		*/
		public static void Remove(ApiContext context, RemoveRequest request)
		{
			// RemoveRequest lets the caller set packageId, packages or both. This method sends
			// whatever is set without checking that either one is present.
			context.MakeRequest(String.Empty, 61154, request);
		}
		#endregion

		#region -- API Function Classes --

		/// <summary>
		/// With OptIn, only fields tagged JsonProperty take part. Every field here is tagged, and
		/// only name is marked Required.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public string name;
			[JsonProperty]
			public string type;
			/// <summary>
			/// Nullable, so the caller can leave it unset instead of being forced to choose true or
			/// false.
			/// </summary>
			[JsonProperty]
			public bool? commit;
			[JsonProperty]
			public Guid? icon;
			[JsonProperty]
			public string path;
			[JsonProperty]
			public string parameters;
			[JsonProperty]
			public string directory;
			/// <summary>
			/// Unlike commit, this is a plain bool, so it always has a value. A request built
			/// without setting it carries false.
			/// </summary>
			[JsonProperty]
			public bool filterSet;
			[JsonProperty]
			public string server;
			/// <summary>
			/// Nullable, so an unset port stays null rather than becoming 0.
			/// </summary>
			[JsonProperty]
			public int? port;
			[JsonProperty]
			public string remoteApp;
			[JsonProperty]
			public string rdgateway;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase
		{
			/// <summary>
			/// Nullable, so it stays null when no id was assigned.
			/// </summary>
			[JsonProperty]
			public Guid? packageId;
		}

		/// <summary>
		/// Inside this class the names AddRequest, ListRequest, ListResponse and RemoveRequest
		/// refer to the nested classes below, not the outer Package ones, because C# picks the
		/// innermost declaration.
		/// </summary>
		public static class Category
		{
			#region -- API Call Functions --

			/**
			* This function adds a package category.
			*/
			public static void Add(ApiContext context, AddRequest request)
			{
				// Sends both ids from Category.AddRequest. Both are non-nullable Guids marked
				// Required, so neither can be left null.
				context.MakeRequest(String.Empty, 60770, request);
			}

			/**
			* This function returns a list of package categories for a package.
			*/
			public static ListResponse List(ApiContext context, ListRequest request)
			{
				// Returns the reply cast to Category.ListResponse, whose entries are
				// Category.ListResponseEntry items rather than package entries.
				return (ListResponse) context.MakeRequest(String.Empty, 62827, request, typeof(ListResponse));
			}

			/**
			* This function removes a package category.
			*/
			public static void Remove(ApiContext context, RemoveRequest request)
			{
				// Takes the same two ids as Add and returns nothing.
				context.MakeRequest(String.Empty, 59292, request);
			}
			#endregion

			#region -- API Function Classes --

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty(Required = true)]
				public Guid categoryId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid categoryId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string description;
				[JsonProperty]
				public string color;
				/// <summary>
				/// Nullable, while categoryId is a plain Guid.
				/// </summary>
				[JsonProperty]
				public Guid? icon;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				/// <summary>
				/// Starts as an empty list, so a newly constructed response never holds null here.
				/// </summary>
				[JsonProperty]
				public List<ListResponseEntry> categories = new List<ListResponseEntry>();
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty(Required = true)]
				public Guid categoryId;
			}
			#endregion
		}

		/// <summary>
		/// Only packageId is Required. The nullable fields stay null unless the caller sets them,
		/// so a request can name just the source package.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class CopyRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid packageId;
			[JsonProperty]
			public Guid? packageSnapshotId;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public PackageType? type;
			[JsonProperty]
			public Guid? zoneId;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class CopyResponse : ResponseBase
		{
			[JsonProperty]
			public Guid packageId;
		}

		/// <summary>
		/// The same shadowing applies here. Entitlement's request, response and entry names refer
		/// to the nested classes below, not the outer ones.
		/// </summary>
		public static class Entitlement
		{
			#region -- API Call Functions --

			/**
			* This function adds an entitlement to a package.
			*/
			public static AddResponse Add(ApiContext context, AddRequest request)
			{
				// Returns the reply cast to Entitlement.AddResponse, which is not one of the
				// nested classes below, so the name resolves to the outer Package.AddResponse.
				return (AddResponse) context.MakeRequest(String.Empty, 61874, request, typeof(AddResponse));
			}

			/**
			* This function gets data of a package entitlement.
			*/
			public static GetResponse Get(ApiContext context, GetRequest request)
			{
				// Sends a packageId together with an identity string. The reply returns identity
				// as a Common.Identity object instead of a string.
				return (GetResponse) context.MakeRequest(String.Empty, 59597, request, typeof(GetResponse));
			}

			/**
			* This function returns a list of package entitlements.
			*/
			public static ListResponse List(ApiContext context, ListRequest request)
			{
				return (ListResponse) context.MakeRequest(String.Empty, 59373, request, typeof(ListResponse));
			}

			/**
			* This function modifies the data of a package entitlement.
			*/
			public static void Modify(ApiContext context, ModifyRequest request)
			{
				// Sends Entitlement.ModifyRequest, whose nullable fields let a caller change only
				// some settings.
				context.MakeRequest(String.Empty, 60161, request);
			}

			/**
			* This function removes an entitlement from a package.
			*/
			public static void Remove(ApiContext context, RemoveRequest request)
			{
				// Looks up the entitlement by the same two values as Get: packageId plus identity.
				context.MakeRequest(String.Empty, 60939, request);
			}

			/**
			* This function sets the entitlements of one or more packages.
			*/
			public static void Set(ApiContext context, SetRequest request)
			{
				// Sends the packages array and the entitlements array in one request. No loop over
				// packages happens on this side.
				context.MakeRequest(String.Empty, 63037, request);
			}
			#endregion

			#region -- API Function Classes --

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				/// <summary>
				/// Marked Required as a string. The entry type SetRequestEntry leaves its identity
				/// unmarked.
				/// </summary>
				[JsonProperty(Required = true)]
				public string identity;
				[JsonProperty]
				public Common.EntitlementEvents events;
				[JsonProperty]
				public Common.EntitlementIcons icons;
				/// <summary>
				/// A plain bool, so it is false unless set.
				/// </summary>
				[JsonProperty]
				public bool approver;
				/// <summary>
				/// Defaults to Once, so an add request always carries a publish mode even when the
				/// caller never sets one.
				/// </summary>
				[JsonProperty]
				public EntitlementPublishType publish = EntitlementPublishType.Once;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty(Required = true)]
				public string identity;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
			{
				/// <summary>
				/// Comes back as a Common.Identity object even though the request sent identity as
				/// a string.
				/// </summary>
				[JsonProperty]
				public Common.Identity identity;
				[JsonProperty]
				public Common.EntitlementEvents events;
				[JsonProperty]
				public Common.EntitlementIcons icons;
				[JsonProperty]
				public EntitlementPublishType publish;
				[JsonProperty]
				public bool approver;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Common.Identity identity;
				[JsonProperty]
				public Common.EntitlementEvents events;
				[JsonProperty]
				public Common.EntitlementIcons icons;
				[JsonProperty]
				public EntitlementPublishType publish;
				[JsonProperty]
				public bool approver;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public List<ListResponseEntry> entitlements = new List<ListResponseEntry>();
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ModifyRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty(Required = true)]
				public string identity;
				[JsonProperty]
				public Common.EntitlementEvents events;
				[JsonProperty]
				public Common.EntitlementIcons icons;
				/// <summary>
				/// Nullable here, as is approver. In AddRequest, publish starts at Once and
				/// approver at false, so only a modify request can leave them unset.
				/// </summary>
				[JsonProperty]
				public EntitlementPublishType? publish;
				[JsonProperty]
				public bool? approver;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty(Required = true)]
				public string identity;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class SetRequestEntry
			{
				/// <summary>
				/// Not marked Required, unlike identity in AddRequest.
				/// </summary>
				[JsonProperty]
				public string identity;
				[JsonProperty]
				public Common.EntitlementEvents events;
				[JsonProperty]
				public Common.EntitlementIcons icons;
				/// <summary>
				/// Nullable here, while AddRequest uses a plain bool.
				/// </summary>
				[JsonProperty]
				public bool? approver;
				/// <summary>
				/// Defaults to Once, the same as AddRequest.
				/// </summary>
				[JsonProperty]
				public EntitlementPublishType publish = EntitlementPublishType.Once;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class SetRequest : RequestBase
			{
				/// <summary>
				/// Required, so the packages array must be given. Each entry in entitlements
				/// carries its own identity and settings.
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid[] packages;
				[JsonProperty]
				public SetRequestEntry[] entitlements;
			}
			#endregion
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ExportRequest : RequestBase
		{
			/// <summary>
			/// A plain bool that stays false unless set, while packageId is Required.
			/// </summary>
			[JsonProperty]
			public bool api;
			[JsonProperty(Required = true)]
			public Guid packageId;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ExportResponse : ResponseBase
		{
			[JsonProperty]
			public Common.Package package;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid packageId;
		}

		/// <summary>
		/// Does not derive from ResponseBase. It is the item type of GetResponse.attributes. Values
		/// in data and entity are typed as object, so code reading them must cast.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetAttributeResponse
		{
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string type;
			[JsonProperty]
			public Guid? link;
			[JsonProperty]
			public Dictionary<string, object> data;
			[JsonProperty]
			public Dictionary<string, object> entity;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase
		{
			/// <summary>
			/// A plain PackageType, unlike the nullable type fields in the request classes.
			/// </summary>
			[JsonProperty]
			public PackageType type;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public bool enabled;
			/// <summary>
			/// Both version and sandbox are nullable Guids here. ListResponseEntry instead has
			/// version as a ListResponseSnapshot and sandbox as a bool.
			/// </summary>
			[JsonProperty]
			public Guid? version;
			[JsonProperty]
			public Guid? sandbox;
			[JsonProperty]
			public Guid? icon;
			[JsonProperty]
			public string iconFile;
			[JsonProperty]
			public string description;
			[JsonProperty]
			public string displayName;
			/// <summary>
			/// Not initialised, so it stays null unless filled in, unlike the list fields of the
			/// List responses.
			/// </summary>
			[JsonProperty]
			public List<GetAttributeResponse> attributes;
		}

		/// <summary>
		/// Derives from List.Request rather than RequestBase and adds three fields. Only type is
		/// nullable, so it is the only one that can be left unset instead of defaulting.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListRequest : List.Request
		{
			[JsonProperty]
			public PackageType? type;
			[JsonProperty]
			public bool api;
			[JsonProperty]
			public string text;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponseSnapshot
		{
			[JsonProperty]
			public Guid? id;
			[JsonProperty]
			public string name;
			/// <summary>
			/// A plain DateTime, while id is nullable.
			/// </summary>
			[JsonProperty]
			public DateTime created;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			[JsonProperty]
			public Guid packageId;
			[JsonProperty]
			public PackageType type;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string displayName;
			[JsonProperty]
			public bool enabled;
			[JsonProperty]
			public bool sandbox;
			[JsonProperty]
			public Guid? icon;
			/// <summary>
			/// A nested object with id, name and created, not the Guid used by GetResponse.version.
			/// </summary>
			[JsonProperty]
			public ListResponseSnapshot version;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase
		{
			/// <summary>
			/// Read as its own field, separate from packages.Count.
			/// </summary>
			[JsonProperty]
			public int count;
			/// <summary>
			/// Starts as an empty list, so a new instance never holds null here.
			/// </summary>
			[JsonProperty]
			public List<ListResponseEntry> packages = new List<ListResponseEntry>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid packageId;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public bool? enabled;
			[JsonProperty]
			public PackageType? type;
			/// <summary>
			/// A string here, while AddRequest and GetResponse carry icon as a nullable Guid.
			/// </summary>
			[JsonProperty]
			public string icon;
			[JsonProperty]
			public string description;
			[JsonProperty]
			public string displayName;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase
		{
			/// <summary>
			/// Neither field is Required. packageId names one package and packages holds an array,
			/// and both default to null.
			/// </summary>
			[JsonProperty]
			public Guid? packageId;
			[JsonProperty]
			public Guid[] packages;
		}

		/// <summary>
		/// Inside this class, GetRequest, GetResponse, ListRequest, ListResponse,
		/// ListResponseEntry, ModifyRequest and RemoveRequest all refer to the nested snapshot
		/// classes below.
		/// </summary>
		public static class Snapshot
		{
			#region -- API Call Functions --

			/**
			* This function adds a snapshot to a package.
			*/
			public static CommitResponse Commit(ApiContext context, CommitRequest request)
			{
				// Sends a Required packageId with an optional name and description. The reply is
				// cast to Snapshot.CommitResponse, which includes the new packageSnapshotId.
				return (CommitResponse) context.MakeRequest(String.Empty, 61727, request, typeof(CommitResponse));
			}

			/**
			* This function gets data of a package snapshot.
			*/
			public static GetResponse Get(ApiContext context, GetRequest request)
			{
				// Looks the snapshot up by packageSnapshotId rather than by package.
				return (GetResponse) context.MakeRequest(String.Empty, 57588, request, typeof(GetResponse));
			}

			/**
			* This function returns a list of package snapshots.
			*/
			public static ListResponse List(ApiContext context, ListRequest request)
			{
				// Lists by packageId. Each entry reports sandbox and active as plain bools.
				return (ListResponse) context.MakeRequest(String.Empty, 62513, request, typeof(ListResponse));
			}

			/**
			* This function modifies a package snapshot.
			*/
			public static void Modify(ApiContext context, ModifyRequest request)
			{
				// Snapshot.ModifyRequest keeps filterSetOperator nullable, so a caller can change
				// only the name or description.
				context.MakeRequest(String.Empty, 58012, request);
			}

			/**
			* This function removes a snapshot from a package.
			*/
			public static void Remove(ApiContext context, RemoveRequest request)
			{
				// Takes a packageSnapshotId, whereas RemoveAll takes the packageId of the owning
				// package.
				context.MakeRequest(String.Empty, 61794, request);
			}

			/**
			* This function removes all snapshots from a package.
			*/
			public static void RemoveAll(ApiContext context, RemoveAllRequest request)
			{
				context.MakeRequest(String.Empty, 61134, request);
			}

			/**
			* This function reverts a package to an earlier snapshot.
			*/
			public static void Revert(ApiContext context, RevertRequest request)
			{
				// RevertRequest names a packageSnapshotId and nothing else, so the package comes
				// from the snapshot id alone.
				context.MakeRequest(String.Empty, 60408, request);
			}

			/**
			* This function sandboxes a package snapshot.
			*/
			public static SandboxResponse Sandbox(ApiContext context, SandboxRequest request)
			{
				// Sends a packageId and the empty flag, then casts the reply to SandboxResponse.
				return (SandboxResponse) context.MakeRequest(String.Empty, 62851, request, typeof(SandboxResponse));
			}
			#endregion

			#region -- API Function Classes --

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class CommitRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string description;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class CommitResponse : ResponseBase
			{
				[JsonProperty]
				public Guid packageSnapshotId;
				/// <summary>
				/// A string here, while GetResponse and ListResponseEntry type creationTime as
				/// DateTime, so callers of Commit must parse it themselves.
				/// </summary>
				[JsonProperty]
				public string creationTime;
				[JsonProperty]
				public Common.Identity identity;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string description;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageSnapshotId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
			{
				/// <summary>
				/// A plain FilterSetOperator here, and nullable in ModifyRequest.
				/// </summary>
				[JsonProperty]
				public FilterSetOperator filterSetOperator;
				[JsonProperty]
				public DateTime creationTime;
				[JsonProperty]
				public Common.Identity identity;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string description;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid packageSnapshotId;
				[JsonProperty]
				public DateTime creationTime;
				[JsonProperty]
				public Common.Identity identity;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string description;
				[JsonProperty]
				public bool sandbox;
				[JsonProperty]
				public bool active;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public List<ListResponseEntry> snapshots = new List<ListResponseEntry>();
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ModifyRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageSnapshotId;
				/// <summary>
				/// Nullable, so it stays null when the caller does not set it.
				/// </summary>
				[JsonProperty]
				public FilterSetOperator? filterSetOperator;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string description;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageSnapshotId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveAllRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RevertRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageSnapshotId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class SandboxRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid packageId;
				/// <summary>
				/// A plain bool, so it is false unless the caller sets it.
				/// </summary>
				[JsonProperty]
				public bool empty;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class SandboxResponseEntry
			{
				/// <summary>
				/// Each entry pairs an oldId with a newId, both plain Guids.
				/// </summary>
				[JsonProperty]
				public Guid oldId;
				[JsonProperty]
				public Guid newId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class SandboxResponse : ResponseBase
			{
				[JsonProperty]
				public Guid sandbox;
				/// <summary>
				/// Not initialised, so it stays null unless filled in, unlike the snapshots list in
				/// ListResponse.
				/// </summary>
				[JsonProperty]
				public List<SandboxResponseEntry> entries;
			}
			#endregion
		}
		#endregion
	}
}
