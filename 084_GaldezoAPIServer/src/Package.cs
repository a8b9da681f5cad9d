/*
 * Declares the request and response shapes for package operations, with one static method per
 * operation. Each method hands ApiCall the caller's ApiContext, a string fetched from StringTable
 * by a fixed numeric key, the request object and null. Methods that return data call
 * ApiCall.Execute with their response type and cast the object it returns. The others call
 * ApiCall.Send and return nothing. Category, Entitlement and Snapshot follow the same pattern for
 * their own operations, and every member is static with no shared fields, so calls keep no state
 * between them.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.API.Server.Common;
using Galdezo.Inventory;
using Galdezo.Json;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Only a container. Category, Entitlement and Snapshot declare types with the same names as
    /// outer ones, such as AddRequest, GetRequest and ListResponse. Inside those classes an
    /// unqualified name resolves to the nearest declaration, and it falls back to the outer Package
    /// type only where the inner class has none.
    /// </summary>
    public static class Package
    {
        /// <summary>
        /// Only name is marked required. commit, icon and port are nullable, so leaving them unset
        /// gives null rather than false, an empty Guid or zero. filterSet is a plain bool, so it
        /// always holds a value and is false unless the caller sets it.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public string name;
            [JsonProperty]
            public string type;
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
            [JsonProperty]
            public bool filterSet;
            [JsonProperty]
            public string server;
            [JsonProperty]
            public int? port;
            [JsonProperty]
            public string remoteApp;
            [JsonProperty]
            public string rdgateway;
        }

        /// <summary>
        /// packageId is nullable, so a response can carry no id. Reading .Value when it is null
        /// throws InvalidOperationException, so check HasValue first. Entitlement.Add also returns
        /// this type.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            [JsonProperty]
            public Guid? packageId;
        }

        /// <summary>
        /// Execute receives typeof(AddResponse), and its object result is cast back. A non-null
        /// result of another type would throw InvalidCastException, while a null result passes
        /// through the cast as null.
        /// </summary>
        public static AddResponse Add(ApiContext context, AddRequest request)
        {
            // Each operation in this class uses its own StringTable key and none is shared, so a
            // method copied as a template for a new operation needs its key changed too.
            return (AddResponse)ApiCall.Execute(context, StringTable.Get("", 60030), request, typeof(AddResponse), null);
        }

        /// <summary>
        /// Only the source packageId is required. The snapshot id, name, type and zone are
        /// nullable, so null marks each as left unset, and none of them has a default here.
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

        /// <summary>
        /// Unlike AddResponse, packageId here is a non-nullable Guid, so it always holds some value
        /// and cannot signal absence through null.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class CopyResponse : ResponseBase
        {
            [JsonProperty]
            public Guid packageId;
        }

        /// <summary>
        /// Same Execute-and-cast path as Add, with CopyResponse as the expected type.
        /// </summary>
        public static CopyResponse Copy(ApiContext context, CopyRequest request)
        {
            return (CopyResponse)ApiCall.Execute(context, StringTable.Get("", 58429), request, typeof(CopyResponse), null);
        }

        /// <summary>
        /// Links a package to categories by an id pair. Add and Remove go through Send and return
        /// nothing, while List goes through Execute and returns the categories.
        /// </summary>
        public static class Category
        {
            /// <summary>
            /// Both ids are required. RemoveRequest below has the same two fields, so the two
            /// operations are told apart only by their StringTable key.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
                [JsonProperty(Required = true)]
                public Guid categoryId;
            }

            /// <summary>
            /// Send's outcome is not passed back, so this method gives the caller no response
            /// object to inspect.
            /// </summary>
            public static void Add(ApiContext context, AddRequest request)
            {
                ApiCall.Send(context, StringTable.Get("", 62445), request, null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
            }

            /// <summary>
            /// Does not derive from ResponseBase, since it only appears as an element of
            /// ListResponse.categories. icon is nullable, while the string fields may simply be
            /// null.
            /// </summary>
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
                [JsonProperty]
                public Guid? icon;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponse : ResponseBase
            {
                /// <summary>
                /// Initialised to an empty list, so a newly constructed response starts with no
                /// entries instead of a null list.
                /// </summary>
                [JsonProperty]
                public List<ListResponseEntry> categories = new List<ListResponseEntry>();
            }

            /// <summary>
            /// Execute returns an object that is cast to the Category ListResponse, not to the
            /// outer Package.ListResponse, because the nested declaration shadows it here.
            /// </summary>
            public static ListResponse List(ApiContext context, ListRequest request)
            {
                return (ListResponse)ApiCall.Execute(context, StringTable.Get("", 60798), request, typeof(ListResponse), null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RemoveRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
                [JsonProperty(Required = true)]
                public Guid categoryId;
            }

            /// <summary>
            /// Takes the same id pair as Add, and likewise returns nothing.
            /// </summary>
            public static void Remove(ApiContext context, RemoveRequest request)
            {
                ApiCall.Send(context, StringTable.Get("", 59847), request, null);
            }
        }

        /// <summary>
        /// packageId is required. api is a plain bool, so it always holds a value and is false
        /// unless set.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ExportRequest : RequestBase
        {
            [JsonProperty]
            public bool api;
            [JsonProperty(Required = true)]
            public Guid packageId;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ExportResponse : ResponseBase
        {
            /// <summary>
            /// Qualified as Common.Package because a bare Package here would name the enclosing
            /// static class, which is not a type that can hold data.
            /// </summary>
            [JsonProperty]
            public Common.Package package;
        }

        /// <summary>
        /// Used by Package.Get. Entitlement and Snapshot each declare their own GetRequest with
        /// different required fields.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid packageId;
        }

        /// <summary>
        /// One element of GetResponse.attributes. data and entity are untyped dictionaries whose
        /// values are plain objects, so readers must cast or inspect each value before use.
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

        /// <summary>
        /// type and enabled are non-nullable and always hold a value, and version, sandbox and icon
        /// are nullable Guids. attributes has no initializer, so a new instance starts with null
        /// there rather than with an empty list.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetResponse : ResponseBase
        {
            [JsonProperty]
            public PackageType type;
            [JsonProperty]
            public string name;
            [JsonProperty]
            public bool enabled;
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
            [JsonProperty]
            public List<GetAttributeResponse> attributes;
        }

        /// <summary>
        /// Most operations address one entitlement by packageId plus an identity string. Set
        /// instead takes an array of package ids and an array of entries in one request.
        /// </summary>
        public static class Entitlement
        {
            /// <summary>
            /// publish starts as EntitlementPublishType.Once, so a caller that never sets it still
            /// sends Once rather than the enum's default value. approver is a plain bool that is
            /// false unless set.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
                [JsonProperty(Required = true)]
                public string identity;
                [JsonProperty]
                public EntitlementEvents events;
                [JsonProperty]
                public EntitlementIcons icons;
                [JsonProperty]
                public bool approver;
                [JsonProperty]
                public EntitlementPublishType publish = EntitlementPublishType.Once;
            }

            /// <summary>
            /// AddResponse resolves to the outer Package.AddResponse, because Entitlement declares
            /// no AddResponse of its own. The result therefore carries only a nullable packageId.
            /// </summary>
            public static AddResponse Add(ApiContext context, AddRequest request)
            {
                return (AddResponse)ApiCall.Execute(context, StringTable.Get("", 63140), request, typeof(AddResponse), null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
                [JsonProperty(Required = true)]
                public string identity;
            }

            /// <summary>
            /// The request names the identity by string, but the response returns it as a
            /// JsonIdentityBase object.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponse : ResponseBase
            {
                [JsonProperty]
                public JsonIdentityBase identity;
                [JsonProperty]
                public EntitlementEvents events;
                [JsonProperty]
                public EntitlementIcons icons;
                [JsonProperty]
                public EntitlementPublishType publish;
                [JsonProperty]
                public bool approver;
            }

            /// <summary>
            /// Cast to Entitlement.GetResponse, which shadows the outer Package.GetResponse inside
            /// this class.
            /// </summary>
            public static GetResponse Get(ApiContext context, GetRequest request)
            {
                return (GetResponse)ApiCall.Execute(context, StringTable.Get("", 57581), request, typeof(GetResponse), null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
            }

            /// <summary>
            /// Holds the same fields as GetResponse but does not derive from ResponseBase, since
            /// entries only appear inside ListResponse.entitlements.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                [JsonProperty]
                public JsonIdentityBase identity;
                [JsonProperty]
                public EntitlementEvents events;
                [JsonProperty]
                public EntitlementIcons icons;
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

            /// <summary>
            /// Keyed by packageId only, so the result covers every entitlement of that package
            /// rather than one identity.
            /// </summary>
            public static ListResponse List(ApiContext context, ListRequest request)
            {
                return (ListResponse)ApiCall.Execute(context, StringTable.Get("", 57946), request, typeof(ListResponse), null);
            }

            /// <summary>
            /// Unlike AddRequest, publish and approver are nullable here. A null leaves each one
            /// distinguishable from an explicit value, whereas AddRequest always carries Once and
            /// false unless changed.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
                [JsonProperty(Required = true)]
                public string identity;
                [JsonProperty]
                public EntitlementEvents events;
                [JsonProperty]
                public EntitlementIcons icons;
                [JsonProperty]
                public EntitlementPublishType? publish;
                [JsonProperty]
                public bool? approver;
            }

            /// <summary>
            /// Both packageId and identity are required, and the call returns nothing.
            /// </summary>
            public static void Modify(ApiContext context, ModifyRequest request)
            {
                ApiCall.Send(context, StringTable.Get("", 63558), request, null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RemoveRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
                [JsonProperty(Required = true)]
                public string identity;
            }

            /// <summary>
            /// Identifies the entitlement by the same packageId and identity pair as Get and
            /// Modify.
            /// </summary>
            public static void Remove(ApiContext context, RemoveRequest request)
            {
                ApiCall.Send(context, StringTable.Get("", 60193), request, null);
            }
            
            /// <summary>
            /// Unlike AddRequest, identity is not marked required and approver is nullable. publish
            /// again starts as Once when the caller leaves it alone.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class SetRequestEntry
            {
                [JsonProperty]
                public string identity;
                [JsonProperty]
                public EntitlementEvents events;
                [JsonProperty]
                public EntitlementIcons icons;
                [JsonProperty]
                public bool? approver;
                [JsonProperty]
                public EntitlementPublishType publish = EntitlementPublishType.Once;
            }

            /// <summary>
            /// packages is required while entitlements is optional, so a request may carry package
            /// ids with a null entries array. Nothing here checks how the two arrays relate or
            /// whether either is empty.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class SetRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid[] packages;
                [JsonProperty]
                public SetRequestEntry[] entitlements;
            }

            /// <summary>
            /// Sends the whole SetRequest in one call, covering all listed packages and entries at
            /// once.
            /// </summary>
            public static void Set(ApiContext context, SetRequest request)
            {
                ApiCall.Send(context, StringTable.Get("", 61094), request, null);
            }
        }

        /// <summary>
        /// Two keys are used here. Commit, List, RemoveAll and Sandbox take a packageId, while Get,
        /// Modify, Remove and Revert take a packageSnapshotId.
        /// </summary>
        public static class Snapshot
        {
            /// <summary>
            /// Only packageId is required. name and description may be left null.
            /// </summary>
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

            /// <summary>
            /// creationTime is a string here, whereas Snapshot.GetResponse and ListResponseEntry
            /// carry it as a DateTime, so any parsing is left to whoever reads this response.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class CommitResponse : ResponseBase
            {
                [JsonProperty]
                public Guid packageSnapshotId;
                [JsonProperty]
                public string creationTime;
                [JsonProperty]
                public JsonIdentityBase identity;
                [JsonProperty]
                public string name;
                [JsonProperty]
                public string description;
            }

            /// <summary>
            /// The packageSnapshotId in the result has the same name and type as the key that Get,
            /// Modify, Remove and Revert take.
            /// </summary>
            public static CommitResponse Commit(ApiContext context, CommitRequest request)
            {
                return (CommitResponse)ApiCall.Execute(context, StringTable.Get("", 62135), request, typeof(CommitResponse), null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageSnapshotId;
            }

            /// <summary>
            /// filterSetOperator is non-nullable here, so it always reads as some operator value.
            /// ModifyRequest takes it as nullable.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponse : ResponseBase
            {
                [JsonProperty]
                public FilterSetOperator filterSetOperator;
                [JsonProperty]
                public DateTime creationTime;
                [JsonProperty]
                public JsonIdentityBase identity;
                [JsonProperty]
                public string name;
                [JsonProperty]
                public string description;
            }

            /// <summary>
            /// Cast to Snapshot.GetResponse, the nearest declaration with that name.
            /// </summary>
            public static GetResponse Get(ApiContext context, GetRequest request)
            {
                return (GetResponse)ApiCall.Execute(context, StringTable.Get("", 63529), request, typeof(GetResponse), null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
            }

            /// <summary>
            /// Adds two plain bools, sandbox and active, to the fields that Get returns, and both
            /// are false unless filled.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                [JsonProperty]
                public Guid packageSnapshotId;
                [JsonProperty]
                public DateTime creationTime;
                [JsonProperty]
                public JsonIdentityBase identity;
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

            /// <summary>
            /// Keyed by packageId, so it returns all snapshots of one package.
            /// </summary>
            public static ListResponse List(ApiContext context, ListRequest request)
            {
                return (ListResponse)ApiCall.Execute(context, StringTable.Get("", 63191), request, typeof(ListResponse), null);
            }

            /// <summary>
            /// Only packageSnapshotId is required. filterSetOperator is nullable, so null stays
            /// distinct from every operator value, and name and description may be null.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageSnapshotId;
                [JsonProperty]
                public FilterSetOperator? filterSetOperator;
                [JsonProperty]
                public string name;
                [JsonProperty]
                public string description;
            }

            public static void Modify(ApiContext context, ModifyRequest request)
            {
                ApiCall.Send(context, StringTable.Get("", 61280), request, null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RemoveRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageSnapshotId;
            }

            /// <summary>
            /// Removes a single snapshot by its packageSnapshotId.
            /// </summary>
            public static void Remove(ApiContext context, RemoveRequest request)
            {
                ApiCall.Send(context, StringTable.Get("", 62376), request, null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RemoveAllRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
            }

            /// <summary>
            /// Keyed by packageId rather than by snapshot id, unlike Remove, so it addresses every
            /// snapshot of the package in one call.
            /// </summary>
            public static void RemoveAll(ApiContext context, RemoveAllRequest request)
            {
                ApiCall.Send(context, StringTable.Get("", 59623), request, null);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RevertRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageSnapshotId;
            }

            /// <summary>
            /// Takes only the snapshot id and returns nothing.
            /// </summary>
            public static void Revert(ApiContext context, RevertRequest request)
            {
                ApiCall.Send(context, StringTable.Get("", 61711), request, null);
            }

            /// <summary>
            /// empty is a plain bool, so it is always sent as a value and is false unless set.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class SandboxRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid packageId;
                [JsonProperty]
                public bool empty;
            }

            /// <summary>
            /// Pairs an oldId with a newId, and SandboxResponse.entries holds a list of these
            /// pairs.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class SandboxResponseEntry
            {
                [JsonProperty]
                public Guid oldId;
                [JsonProperty]
                public Guid newId;
            }

            /// <summary>
            /// entries has no initializer, so a new instance starts with null rather than with an
            /// empty list, unlike the ListResponse types.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class SandboxResponse : ResponseBase
            {
                [JsonProperty]
                public Guid sandbox;
                [JsonProperty]
                public List<SandboxResponseEntry> entries;
            }

            /// <summary>
            /// Execute is given typeof(SandboxResponse), and the returned object is cast to it.
            /// </summary>
            public static SandboxResponse Sandbox(ApiContext context, SandboxRequest request)
            {
                return (SandboxResponse)ApiCall.Execute(context, StringTable.Get("", 57847), request, typeof(SandboxResponse), null);
            }
        }

        /// <summary>
        /// Derives from List.Request, whereas the other requests here derive directly from
        /// RequestBase, so it inherits whatever that base declares. type is nullable, text may be
        /// null, and api is a plain bool that is false unless set.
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

        /// <summary>
        /// id is nullable while created is a non-nullable DateTime, so created always holds a value
        /// even when id is null.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponseSnapshot
        {
            [JsonProperty]
            public Guid? id;
            [JsonProperty]
            public string name;
            [JsonProperty]
            public DateTime created;
        }

        /// <summary>
        /// version holds a ListResponseSnapshot object here, while Package.GetResponse.version is a
        /// nullable Guid.
        /// </summary>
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
            [JsonProperty]
            public ListResponseSnapshot version;
        }

        /// <summary>
        /// count is a separate int from packages, and nothing here keeps it equal to
        /// packages.Count.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponse : ResponseBase
        {
            [JsonProperty]
            public int count;
            [JsonProperty]
            public List<ListResponseEntry> packages = new List<ListResponseEntry>();
        }

        /// <summary>
        /// Only packageId is required. enabled and type are nullable, so null stays distinct from
        /// false or from any set type. icon is a string here, not the Guid? used in GetResponse and
        /// ListResponseEntry.
        /// </summary>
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
            [JsonProperty]
            public string icon;
            [JsonProperty]
            public string description;
            [JsonProperty]
            public string displayName;
        }

        /// <summary>
        /// Neither field is required, so a request may name one package through packageId, several
        /// through packages, or both. Nothing here checks that at least one of them is set.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            [JsonProperty]
            public Guid? packageId;
            [JsonProperty]
            public Guid[] packages;
        }

        /// <summary>
        /// Uses its own StringTable key, distinct from the ones used by Category.List,
        /// Entitlement.List and Snapshot.List.
        /// </summary>
        public static ListResponse List(ApiContext context, ListRequest request)
        {
            return (ListResponse)ApiCall.Execute(context, StringTable.Get("", 62636), request, typeof(ListResponse), null);
        }

        /// <summary>
        /// Cast to the outer Package.GetResponse, since no nested class is in scope here.
        /// </summary>
        public static GetResponse Get(ApiContext context, GetRequest request)
        {
            return (GetResponse)ApiCall.Execute(context, StringTable.Get("", 59392), request, typeof(GetResponse), null);
        }

        /// <summary>
        /// Sends ModifyRequest and returns nothing, so the caller receives none of the changed
        /// values back.
        /// </summary>
        public static void Modify(ApiContext context, ModifyRequest request)
        {
            ApiCall.Send(context, StringTable.Get("", 58651), request, null);
        }

        /// <summary>
        /// Passes RemoveRequest as given, whichever of packageId and packages it carries.
        /// </summary>
        public static void Remove(ApiContext context, RemoveRequest request)
        {
            ApiCall.Send(context, StringTable.Get("", 61167), request, null);
        }
    }
}
