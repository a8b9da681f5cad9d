/*
 * Defines the request and response shapes that an agent exchanges with the server, plus the static
 * calls that send them. Every call method works the same way: it hands its request and the
 * expected response type to ApiContext.Execute and casts the returned object to that type. A
 * non-null result of another type throws InvalidCastException, while a null result passes through
 * the cast as null. Refresh carries the most: its request pairs a RefreshFlags bitmask with
 * optional user, session, registration, inventory, package and message sections. Its response
 * nests user and device blocks that reuse the location, event and credential shapes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    public static class Agent
    {
        /// <summary>
        /// Read once, when the type initializes, from the assembly that contains Agent.
        /// RefreshRequest copies it into every new instance, so a refresh reports this library's
        /// assembly version unless the caller overwrites the field.
        /// </summary>
        static readonly System.Version version = Assembly.GetAssembly(typeof(Agent)).GetName().Version;

        /// <summary>
        /// sessionId is nullable, so a logout can be built without naming a session. Unlike the
        /// WhenNull-tagged fields elsewhere, it carries no ignore condition.
        /// </summary>
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class LogoutRequest : RequestBase
        {
            [Json.JsonProperty]
            public Guid? sessionId;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class LogoutResponse : Galdezo.API.Common.ResponseBase
        {

        }

        /// <summary>
        /// LogoutResponse adds nothing to ResponseBase, so the caller reads the outcome only from
        /// the base members.
        /// </summary>
        public static LogoutResponse Logout(ApiContext context, LogoutRequest request)
        {
            return (LogoutResponse)context.Execute("", request, typeof(LogoutResponse));
        }

        /// <summary>
        /// Has the same five fields as RefreshCredentialResponse, so a credential received in a
        /// refresh can be sent back field for field in RefreshUserRequest.credentials.
        /// </summary>
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshCredentialRequest
        {
            [Json.JsonProperty]
            public Guid credentialId;

            [Json.JsonProperty]
            public CredentialType type;

            [Json.JsonProperty]
            public string name;

            [Json.JsonProperty]
            public string username;

            [Json.JsonProperty]
            public string password;
        }

        /// <summary>
        /// One type serves both RefreshRequest.user and each entry of RefreshRequest.sessions.
        /// sessionId is a non-nullable Guid with no ignore condition, so it holds a value on every
        /// instance, whereas the other four fields are tagged WhenNull.
        /// </summary>
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshUserRequest
        {
            [Json.JsonProperty]
            public Guid sessionId;

            [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenNull)]
            public int? platformSessionId;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public string platformUsername;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public string clientAddress;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public RefreshCredentialRequest[] credentials;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshRequestRegister
        {
            /// <summary>
            /// type is a required int here, whereas RefreshMessageRequest.type is a required
            /// string.
            /// </summary>
            [Json.JsonProperty(Required = true)]
            public int type;
            
            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public string username;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public string password;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshMessageRequest
        {
            [Json.JsonProperty(Required = true)]
            public string type;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public string identity;

            /// <summary>
            /// Non-nullable, so it always holds a value even when the caller never sets it. Unlike
            /// identity and data, neither it nor entities carries an ignore condition.
            /// </summary>
            [Json.JsonProperty]
            public DateTime created;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public string data;

            [Json.JsonProperty]
            public List<Guid> entities;
        }

        /// <summary>
        /// Each member is a single distinct bit, so callers OR members together to ask for several
        /// sections and test them with a mask. User sections sit at 0x100 through 0x1000, device
        /// sections in the low byte plus 0x10000, and AgentRegister at 0x20000. Example:
        /// UserPackages | DeviceDeployments = 0x200 | 0x20 = 0x220; (0x220 &amp; UserPackages) is
        /// non-zero, while (0x220 &amp; UserEvents) is zero.
        /// </summary>
        [Flags]
        public enum RefreshFlags
        {
            UserEvents = 0x00000100,
            UserPackages = 0x00000200,
            UserSessions = 0x00000400,
            UserCredentials = 0x00000800,
            UserVariables = 0x00001000,
            DeviceEvents = 0x00000001,
            DeviceCollections = 0x00000002,
            DeviceVariables = 0x00000004,
            DeviceRegister = 0x00000010,
            DeviceDeployments = 0x00000020,
            DeviceCredentials = 0x00000040,
            DeviceMessages = 0x00000080,
            DeviceInventory = 0x00010000,
            AgentRegister = 0x00020000,
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshRequest : RequestBase
        {
            [Json.JsonProperty]
            public System.Version version = Agent.version;

            /// <summary>
            /// No member has the value 0, so an unset field means no sections were selected.
            /// </summary>
            [Json.JsonProperty]
            public RefreshFlags flags;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public RefreshUserRequest user;

            /// <summary>
            /// Uses the same shape as user, but as an array, so several sessions can be refreshed
            /// in one request.
            /// </summary>
            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public RefreshUserRequest[] sessions;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public RefreshRequestRegister register;

            [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenNull)]
            public Galdezo.Inventory.Inventory inventory;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public List<Guid> packages;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public List<RefreshMessageRequest> messages;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshPackageIconsResponse
        {
            [Json.JsonProperty]
            public bool workspace;

            [Json.JsonProperty]
            public bool desktop;

            [Json.JsonProperty]
            public bool taskBar;

            [Json.JsonProperty]
            public bool startMenu;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshPackageStateResponse
        {
            /// <summary>
            /// Only packageId is required; every other field in this state entry may be absent or
            /// left at its default.
            /// </summary>
            [Json.JsonProperty(Required = true)]
            public Guid packageId;

            [Json.JsonProperty]
            public Guid? zoneId;

            [Json.JsonProperty]
            public string name;

            [Json.JsonProperty]
            public string altName;

            [Json.JsonProperty]
            public Guid? icon;

            [Json.JsonProperty]
            public bool autoLaunch;

            [Json.JsonProperty]
            public bool favorite;

            /// <summary>
            /// A Guid identifier, not the System.Version used on the request and response
            /// envelopes.
            /// </summary>
            [Json.JsonProperty]
            public Guid? version;
            
            /// <summary>
            /// new is a C# keyword, so the field is declared with the @ prefix and its JSON name is
            /// given explicitly through Name.
            /// </summary>
            [Json.JsonProperty(Name="new")]
            public bool @new;
            
            [Json.JsonProperty]
            public int? status;
            
            [Json.JsonProperty]
            public int? position;
            
            [Json.JsonProperty]
            public bool editable;
            
            [Json.JsonProperty]
            public bool removable;
            
            [Json.JsonProperty]
            public int? rating;
            
            [Json.JsonProperty]
            public bool web;

            [Json.JsonProperty]
            public List<Guid> categories;

            [Json.JsonProperty]
            public RefreshPackageIconsResponse icons;
        }

        /// <summary>
        /// type, entityId and entityType are all required. delay is a plain int with no ignore
        /// condition, so it is written even when zero.
        /// </summary>
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshEventResponse
        {
            [Json.JsonProperty(Required = true)]
            public EventType type;
            
            [Json.JsonProperty(Required = true)]
            public Guid entityId;
            
            [Json.JsonProperty(Required = true)]
            public EntityType entityType;
            
            [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenNull)]
            public string data;

            [Json.JsonProperty  ]
            public int delay;
        }

        /// <summary>
        /// Shares the location, variable set, event and credential shapes with
        /// RefreshDeviceResponse. updated and identity have no ignore condition, unlike the list
        /// fields.
        /// </summary>
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshUserResponse
        {
            [Json.JsonProperty]
            public string identity;

            [Json.JsonProperty]
            public Galdezo.API.Common.JsonIdentityBase identityInfo;

            [Json.JsonProperty]
            public bool updated;
            
            [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenNull)]
            public RefreshLocationResponse location;
            
            [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenNull)]
            public Common.VariableSet variableSet;
            
            [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenNull)]
            public List<RefreshEventResponse> events;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public List<RefreshPackageStateResponse> packages;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public List<RefreshCredentialResponse> credentials;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshLocationResponse
        {
            [Json.JsonProperty]
            public Guid locationId;
            
            [Json.JsonProperty]
            public string name;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshDeploymentResponse
        {
            [Json.JsonProperty]
            public Guid packageId;

            [Json.JsonProperty]
            public string name;

            [Json.JsonProperty]
            public string description;
        }

        /// <summary>
        /// zoneId is a non-nullable Guid here, while RefreshPackageStateResponse.zoneId is
        /// nullable.
        /// </summary>
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshDeviceResponse
        {
            [Json.JsonProperty]
            public Guid deviceId;
            
            [Json.JsonProperty]
            public Guid zoneId;
            
            [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenNull)]
            public RefreshLocationResponse location;
            
            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public Common.VariableSet variableSet;
            
            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public List<RefreshEventResponse> events;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public List<RefreshDeploymentResponse> deployments;

            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public List<RefreshCredentialResponse> credentials;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshCredentialResponse
        {
            [Json.JsonProperty]
            public Guid credentialId;
            
            [Json.JsonProperty]
            public CredentialType type;

            [Json.JsonProperty]
            public string name;
            
            [Json.JsonProperty]
            public string username;
            
            [Json.JsonProperty]
            public string password;
        }
        
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RefreshResponse : Galdezo.API.Common.ResponseBase
        {
            /// <summary>
            /// Parsed from Constants.VERSION_STRING on every construction. If the string did not
            /// parse as a version, the System.Version constructor would throw and no
            /// RefreshResponse could be created.
            /// </summary>
            [Json.JsonProperty]
            public System.Version version = new System.Version(Common.Constants.VERSION_STRING);

            [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenNull)]
            public RefreshUserResponse user;
            
            [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenNull)]
            public RefreshDeviceResponse device;
            
            /// <summary>
            /// Qualified as Common.Package because, inside Agent, a bare Package would resolve to
            /// the nested Agent.Package class.
            /// </summary>
            [Json.JsonProperty(Ignore = Json.IgnoreCondition.WhenNull)]
            public List<Common.Package> packages;
        }

        public static RefreshResponse Refresh(ApiContext context, RefreshRequest request)
        {
            return (RefreshResponse)context.Execute("", request, typeof(RefreshResponse));
        }

        /// <summary>
        /// Inside Agent, this nested class hides System.Action, so a delegate of that type would
        /// need its full name here.
        /// </summary>
        public static class Action
        {
            [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
            public class ExecuteRequest : RequestBase
            {
                [Json.JsonProperty]
                public string identity;

                [Json.JsonProperty]
                public Guid? sessionId;

                [Json.JsonProperty]
                public Guid actionId;
            }

            [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
            public class ExecuteResponse : Galdezo.API.Common.ResponseBase
            {

            }

            /// <summary>
            /// Calls the instance method ApiContext.Execute on context, not this static method of
            /// the same name, so there is no recursion.
            /// </summary>
            public static ExecuteResponse Execute(ApiContext context, ExecuteRequest request)
            {
                return (ExecuteResponse)context.Execute("", request, typeof(ExecuteResponse));
            }
        }

        public static class Package
        {
            [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
            public class LaunchRequest : RequestBase
            {
                [Json.JsonProperty]
                public Guid? sessionId;

                [Json.JsonProperty]
                public string identity;

                [Json.JsonProperty]
                public Guid packageId;

                /// <summary>
                /// A Guid identifying the package version, as in ListResponseEntry.version.
                /// </summary>
                [Json.JsonProperty]
                public Guid version;
            }

            [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
            public class LaunchResponse : Galdezo.API.Common.ResponseBase
            {

            }

            public static LaunchResponse Launch(ApiContext context, LaunchRequest request)
            {
                return (LaunchResponse)context.Execute("", request, typeof(LaunchResponse));
            }

            /// <summary>
            /// Carries only an optional sessionId, so the request does not name an identity;
            /// ListResponse returns the identity with the entries.
            /// </summary>
            [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
            public class ListRequest : RequestBase
            {
                [Json.JsonProperty]
                public Guid? sessionId;
                
            }            

            [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
            public class ListResponseEntry
            {
                [Json.JsonProperty]
                public Guid packageId;

                [Json.JsonProperty]
                public Guid version;

                [Json.JsonProperty]
                public bool autoLaunch;

                [Json.JsonProperty]
                public bool autoInstall;
            }

            [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
            public class ListResponse : Galdezo.API.Common.ResponseBase
            {
                [Json.JsonProperty]
                public string identity;

                /// <summary>
                /// Initialized to an empty list, so a freshly constructed response never has a null
                /// packages field.
                /// </summary>
                [Json.JsonProperty]
                public List<ListResponseEntry> packages = new List<ListResponseEntry>();
                
            }


            public static ListResponse List(ApiContext context, ListRequest request)
            {
                return (ListResponse)context.Execute("", request, typeof(ListResponse));
            }
        }
    }
}
