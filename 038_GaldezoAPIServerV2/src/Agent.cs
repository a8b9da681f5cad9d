/*
 * Declares the client-side payload types and thin static calls for the server's agent endpoints:
 * executing an action, logging out, pinging and refreshing. Each call hands its typed request, a
 * path under /agent and the expected response type to ServerZone.SendAndParse, then casts the
 * returned object back to that type. Ping works differently: it builds its own payload, passes the
 * caller's timeout and true where the others pass null and false, and turns every outcome,
 * including exceptions, into a PingResult. The refresh types nest: a RefreshRequest carries
 * optional user, register, inventory and message parts, and a RefreshResponse carries optional
 * user, device and package sections.
 */
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.Net;

namespace Galdezo.API.Server.V2
{
    public static class Agent
    {
        /// <summary>
        /// Groups the execute call with its payload types, so callers reach them as
        /// Agent.Action.Execute and Agent.Action.ExecuteRequest.
        /// </summary>
        public static class Action
        {
            /// <summary>
            /// With opt-in serialization only the three marked fields take part; sessionId is
            /// nullable and so can be sent empty, while actionId is a plain Guid with no null
            /// state.
            /// </summary>
            [JsonObject(MemberSerialization.OptIn)]
            public class ExecuteRequest : RequestBase
            {
                [JsonProperty]
                public string identity;

                [JsonProperty]
                public Guid? sessionId;

                [JsonProperty]
                public Guid actionId;
            }

            /// <summary>
            /// Declares no fields of its own, so whatever the call reports comes through the
            /// members inherited from ResponseBase.
            /// </summary>
            [JsonObject(MemberSerialization.OptIn)]
            public class ExecuteResponse : ResponseBase
            {
            }

            /// <summary>
            /// Blocks until SendAndParse returns, then casts its object; if that object is some
            /// other type the explicit cast throws InvalidCastException rather than yielding null.
            /// </summary>
            public static ExecuteResponse Execute(ApiContext context, ExecuteRequest request)
            {
                return (ExecuteResponse)ServerZone.SendAndParse(context, "/agent/action/execute", request, typeof(ExecuteResponse), null, false);
            }
        }

        /// <summary>
        /// Carries both a single nullable sessionId and a list of sessions, and neither is marked
        /// to be skipped at its default value.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class LogoutRequest : RequestBase
        {
            [JsonProperty]
            public Guid? sessionId;

            [JsonProperty]
            public List<Guid> sessions;
        }


        [JsonObject(MemberSerialization.OptIn)]
        public class LogoutResponse : ResponseBase
        {
        }

        /// <summary>
        /// Follows the Execute pattern against /agent/logout: null and false as the last two
        /// arguments, and an explicit cast that throws if the result is another type.
        /// </summary>
        public static LogoutResponse Logout(ApiContext context, LogoutRequest request)
        {
            return (LogoutResponse)ServerZone.SendAndParse(context, "/agent/logout", request, typeof(LogoutResponse), null, false);
        }

        /// <summary>
        /// Unlike the other top-level requests here, this one does not derive from RequestBase, so
        /// the ping body holds only the d field.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class PingRequest
        {
            /// <summary>
            /// Goes out under the short wire name d and is skipped when null; Ping sets it to a
            /// non-null string on every call.
            /// </summary>
            [JsonProperty(Name = "d", Ignore = IgnoreCondition.IfDefaultValue)]
            public string data;
        }

        /// <summary>
        /// The server's echo comes back in the same d field, and Ping counts the call as healthy
        /// only when it matches the sent value exactly.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class PingResponse : ResponseBase
        {
            [JsonProperty(Name = "d", Ignore = IgnoreCondition.IfDefaultValue)]
            public string data;
        }

        /// <summary>
        /// Status codes that make Ping report Offline rather than Busy when a WebException carries
        /// an HTTP response; a set gives direct Contains lookups.
        /// </summary>
        private static readonly HashSet<int> proxyErrors = new HashSet<int>() { 502, 503, 504, 530, 598 };

        /// <summary>
        /// Every exception from the try block is caught and mapped: a matching echo gives
        /// Available, a wrong echo Busy, a WebException with no response Timeout, one whose status
        /// is in proxyErrors Offline, any other status Busy, and any other exception Timeout.
        /// </summary>
        public static PingResult Ping(ApiContext context, int timeout = 2000)
        {
            try
            {
                var data = new PingRequest();
                // Masks the tick count to its low 24 bits, giving a decimal string from 0 to
                // 16777215 that varies with the clock; for example, ticks ending in hex 12D687
                // give 1234567.
                data.data = ((System.DateTime.UtcNow.Ticks & 0xffffff)).ToString();

                // The cast throws InvalidCastException for any other object type, and a null
                // response makes response.data throw NullReferenceException; the catch below turns
                // either into Timeout.
                var response = (PingResponse)ServerZone.SendAndParse(context, "/agent/ping", data, typeof(PingResponse), timeout, true);
                // string.Equals compares ordinally and case-sensitively, so 1234567 matches only
                // an echo of exactly 1234567, and a null echo compares false.
                if (data.data.Equals(response.data))
                    return PingResult.Available;
                else
                    LogManager.Write(LogLevel.Warning, "Received bad ping response. {a} != {b}", data.data, response.data);
                // Reached only after a mismatched echo, because a match has already returned: the
                // server answered, but not with what was sent.
                return PingResult.Busy;
            }
            catch (Exception ex)
            {
                // Each exception is logged as a warning before it is classified, so every Timeout,
                // Offline or Busy outcome from here leaves a log entry.
                LogManager.Write(LogLevel.Warning, ex);
                // The else pairs with the inner if, so the outer test only routes WebExceptions.
                // With no response there was no HTTP answer, which counts as Timeout; a status of
                // 503 gives Offline and 500 gives Busy.
                if (ex is WebException wex)
                    if (wex.Response == null)
                        return PingResult.Timeout;
                    else
                        return proxyErrors.Contains((int)(wex.Response as HttpWebResponse).StatusCode) ? PingResult.Offline : PingResult.Busy;
                // Exceptions other than WebException, such as cast or null-reference failures,
                // also report Timeout.
                return PingResult.Timeout;
            }
        }

        /// <summary>
        /// Adds no fields, so a credential sent in RefreshUserRequest has exactly the shape of
        /// RefreshCredentialResponse, and any change to that class changes this payload too.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshCredentialRequest : RefreshCredentialResponse
        {
        }

        /// <summary>
        /// Nested in RefreshRequest.user. sessionId is a plain Guid with no skip marker, while
        /// every other field is nullable or a reference type and is skipped at its default.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshUserRequest
        {
            [JsonProperty]
            public Guid sessionId;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public int? platformSessionId;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string platformUsername;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string clientAddress;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string platformLanguage;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public RefreshCredentialRequest[] credentials;
        }

        /// <summary>
        /// type is marked Required, while username and password may be left out when null.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshRequestRegister
        {
            [JsonProperty(Required = true)]
            public int type;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string username;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string password;
        }

        /// <summary>
        /// One entry of RefreshRequest.messages. created and entities carry no skip marker, whereas
        /// identity, data and details are skipped at their defaults.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshMessageRequest
        {
            [JsonProperty(Required = true)]
            public string type;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string identity;

            [JsonProperty]
            public DateTime created;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string data;

            [JsonProperty]
            public List<Guid> entities;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public Dictionary<string, object> details;
        }

        /// <summary>
        /// Bit flags combined with |; for example, DeviceEvents | UserEvents is 0x101 (257). Test
        /// membership with HasFlag or a mask, not with equality. No member uses 0x8 or 0x8000, and
        /// a new member must take an unused single bit so that combinations stay unambiguous.
        /// </summary>
        [Flags]
        public enum RefreshFlags
        {
            None = 0x00000000,
            DeviceEvents = 0x00000001,
            DeviceCollections = 0x00000002,
            DeviceVariables = 0x00000004,
            DeviceRegister = 0x00000010,
            DeviceDeployments = 0x00000020,
            DeviceCredentials = 0x00000040,
            DeviceMessages = 0x00000080,
            UserEvents = 0x00000100,
            UserPackages = 0x00000200,
            UserSessions = 0x00000400,
            UserCredentials = 0x00000800,
            UserVariables = 0x00001000,
            UserTeams = 0x00002000,
            UserSettings = 0x00004000,
            DeviceInventory = 0x00010000,
            AgentRegister = 0x00020000,
            DeviceSettings = 0x00040000,
            DeviceContentToken = 0x00080000,
        }

        /// <summary>
        /// Top-level refresh body. flags is a RefreshFlags set, and the user, register, inventory
        /// and messages parts are each skipped at null, so a request can carry any mix of them.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshRequest : RequestBase
        {
            [JsonProperty]
            public System.Version version;

            [JsonProperty]
            public RefreshFlags flags;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public RefreshUserRequest user;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public RefreshRequestRegister register;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public Inventory.Inventory inventory;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshMessageRequest> messages;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshPackageIconsResponse
        {
            [JsonProperty]
            public bool workspace;

            [JsonProperty]
            public bool desktop;

            [JsonProperty]
            public bool taskBar;

            [JsonProperty]
            public bool startMenu;

            [JsonProperty]
            public bool macDesktop;
        }


        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshTagResponse
        {
            [JsonProperty(Required = true)]
            public Guid id;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public Common.Content icon;

            [JsonProperty(Required = true)]
            public string name;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string color;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string description;
        }

        /// <summary>
        /// Has the same fields and markers as RefreshTagResponse but is a separate type, so a
        /// change to one does not carry over to the other.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshCategoryResponse
        {
            [JsonProperty(Required = true)]
            public Guid id;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public Common.Content icon;

            [JsonProperty(Required = true)]
            public string name;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string color;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string description;
        }


        /// <summary>
        /// id, stage and createdAt are Required, and version is an int with no skip marker.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshWorkspaceItemSnapshotResponse
        {
            [JsonProperty(Required = true)]
            public Guid id;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string name;

            [JsonProperty(Required = true)]
            public PackageSnapshotStage stage;

            [JsonProperty(Required = true)]
            public DateTime createdAt;

            [JsonProperty]
            public int version;
        }

        /// <summary>
        /// total is a byte, so it holds 0 to 255; personal is a nullable byte skipped when null,
        /// which lets the payload tell no value apart from 0.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshWorkspaceItemRatingResponse
        {
            [JsonProperty]
            public byte total;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public byte? personal;
        }

        /// <summary>
        /// id and name are Required. Most of the permission and state flags are bools skipped at
        /// false, so a flag absent from the payload reads as false.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshWorkspaceItemResponse
        {
            [JsonProperty(Required = true)]
            public Guid id;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string shortcutId;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string collection;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public Common.Entity source;


            [JsonProperty(Required = true)]
            public string name;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string type;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string altName;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string excerpt;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string description;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public Common.Content icon;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool autoLaunch;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool favorite;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public RefreshWorkspaceItemSnapshotResponse snapshot;

            [JsonProperty(Name = "new", Ignore = IgnoreCondition.IfDefaultValue)]
            public bool @new;

            [JsonProperty]
            public int state;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public int? position;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool editable;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool favorable;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool autoLaunchable;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool renamable;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool updatable;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool removable;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public RefreshWorkspaceItemRatingResponse rating;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool web;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool offline;

            [JsonProperty]
            public List<RefreshTagResponse> tags;

            [JsonProperty]
            public List<RefreshCategoryResponse> categories;

            [JsonProperty]
            public RefreshPackageIconsResponse icons;

            [JsonProperty]
            public int launchCount;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public DateTime? lastLaunch;

            [JsonProperty]
            public bool featured;

            [JsonProperty]
            public DateTime createdAt;
        }

        /// <summary>
        /// type, entityId and entityType are Required, while delay and order are ints with no skip
        /// marker.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshEventResponse
        {
            [JsonProperty(Required = true)]
            public EventType type;

            [JsonProperty(Required = true)]
            public Guid entityId;

            [JsonProperty(Required = true)]
            public EntityType entityType;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string data;

            [JsonProperty]
            public int delay;

            [JsonProperty]
            public int order;
        }

        /// <summary>
        /// value is typed object, so its runtime type is whatever the JSON layer produces for each
        /// setting, and callers must check or convert it before use.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshSetting
        {
            [JsonProperty(Required = true)]
            public string id;

            [JsonProperty]
            public object value;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class ResponseUserTeam
        {
            [JsonProperty(Required = true)]
            public Guid id;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public Common.Content icon;

            [JsonProperty(Required = true)]
            public string name;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string description;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool updatable;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool removable;
        }


        /// <summary>
        /// updated is a plain bool with no skip marker. The lists and sections after it are skipped
        /// at null and may arrive null, so check them before iterating.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshUserResponse
        {
            [JsonProperty]
            public Common.Identity identityInfo;

            [JsonProperty]
            public bool updated;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public Common.VariableSet variableSet;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshEventResponse> events;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshCredentialResponse> credentials;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshWorkspaceItemResponse> items;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public RefreshContextResponse primaryContext;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshContextResponse> contexts;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshSetting> settings;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<ResponseUserTeam> teams;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshContextResponse
        {
            [JsonProperty]
            public Guid id;

            [JsonProperty]
            public string name;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshDeploymentResponse
        {
            [JsonProperty]
            public Guid packageId;

            [JsonProperty]
            public string name;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string description;

            [JsonProperty]
            public EntitlementPublishType stage;
        }

        /// <summary>
        /// Shares variableSet, events, credentials, primaryContext, contexts and settings with
        /// RefreshUserResponse and adds deployments and contentToken; deviceId and zoneId are plain
        /// Guids.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshDeviceResponse
        {
            [JsonProperty]
            public Guid deviceId;

            [JsonProperty]
            public Guid zoneId;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public Common.VariableSet variableSet;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshEventResponse> events;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshDeploymentResponse> deployments;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshCredentialResponse> credentials;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public RefreshContextResponse primaryContext;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshContextResponse> contexts;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<RefreshSetting> settings;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string contentToken;
        }

        /// <summary>
        /// Also the base of RefreshCredentialRequest, so any field added here appears in that
        /// request payload as well.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshCredentialResponse
        {
            [JsonProperty]
            public Guid credentialId;

            [JsonProperty]
            public CredentialType type;

            [JsonProperty]
            public string name;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public bool requireUsername;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string username;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string customUsername;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public string password;
        }

        /// <summary>
        /// version comes back as a System.Version; user, device and packages3 are each skipped at
        /// null.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class RefreshResponse : ResponseBase
        {
            [JsonProperty]
            public System.Version version;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public RefreshUserResponse user;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public RefreshDeviceResponse device;

            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            public List<Common.Package3> packages3;
        }

        /// <summary>
        /// Follows the Execute pattern against /agent/refresh, and the whole nested RefreshResponse
        /// comes back from one call.
        /// </summary>
        public static RefreshResponse Refresh(ApiContext context, RefreshRequest request)
        {
            return (RefreshResponse)ServerZone.SendAndParse(context, "/agent/refresh", request, typeof(RefreshResponse), null, false);
        }
    }
}
