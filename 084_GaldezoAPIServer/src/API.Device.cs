/*
 * Defines the request and response shapes for the device endpoints, plus thin static wrappers that
 * send them. Each wrapper takes an ApiContext and a request object and passes both to context.call
 * along with a fixed path under /api/device. The generic call returns the parsed response, while
 * Remove and Unregister use the untyped call and return nothing. No state is kept in these
 * classes, and the wrappers add no handling of their own around the call. The nested Session class
 * follows the same pattern for a device's sessions.
 */
using System;
using System.Collections.Generic;
using Galdezo.Inventory;

namespace Galdezo.API.Server
{
    public static class Device
    {
        /// <summary>
        /// Because deviceId is a non-nullable Guid, the field always holds a value; if the caller
        /// never sets it, it keeps default(Guid) rather than being null.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
            [Galdezo.Json.JsonProperty(Required = true)]
            public Guid deviceId = default(Guid);
        }

        /// <summary>
        /// Every field is a reference type or a nullable value type and starts as null, so a
        /// missing platformType or lastContact can be told apart from zero or a real date.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class GetResponse : API.Common.ResponseBase
        {
            [Galdezo.Json.JsonProperty]
            public String name = default(String);

            [Galdezo.Json.JsonProperty]
            public String fqdn = default(String);

            [Galdezo.Json.JsonProperty]
            public String ip = default(String);

            [Galdezo.Json.JsonProperty]
            public String platform = default(String);

            [Galdezo.Json.JsonProperty]
            public String platformName = default(String);

            [Galdezo.Json.JsonProperty]
            public Int32? platformType = default(Int32?);

            [Galdezo.Json.JsonProperty]
            public String platformVersion = default(String);

            [Galdezo.Json.JsonProperty]
            public String model = default(String);

            [Galdezo.Json.JsonProperty]
            public String manufacturer = default(String);

            [Galdezo.Json.JsonProperty]
            public String agentVersion = default(String);

            [Galdezo.Json.JsonProperty]
            public DateTime? lastContact = default(DateTime?);
        }

        /// <summary>
        /// Sends the request to /api/device/get and returns whatever context.call parses as a
        /// GetResponse; transport and error handling are left entirely to ApiContext.
        /// </summary>
        public static GetResponse Get(API.Common.ApiContext context, GetRequest request)
        {
            return context.call<GetResponse>("/api/device/get", request);
        }

        /// <summary>
        /// Unlike the other requests, this one derives from List.Request instead of RequestBase. It
        /// adds only an optional free-text field, which stays null when unused.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class ListRequest : List.Request
        {
            [Galdezo.Json.JsonProperty]
            public string text = default(string);
        }

        /// <summary>
        /// One device row in a list result. It carries deviceId and a version field that
        /// GetResponse lacks, while GetResponse's model, manufacturer and agentVersion are absent
        /// here.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class ListResponseEntry
        {
            [Galdezo.Json.JsonProperty]
            public Guid deviceId = default(Guid);

            [Galdezo.Json.JsonProperty]
            public String name = default(String);

            [Galdezo.Json.JsonProperty]
            public String fqdn = default(String);

            [Galdezo.Json.JsonProperty]
            public String ip = default(String);

            [Galdezo.Json.JsonProperty]
            public String version = default(String);

            [Galdezo.Json.JsonProperty]
            public String platform = default(String);

            [Galdezo.Json.JsonProperty]
            public String platformName = default(String);

            [Galdezo.Json.JsonProperty]
            public Int32? platformType = default(Int32?);

            [Galdezo.Json.JsonProperty]
            public String platformVersion = default(String);

            [Galdezo.Json.JsonProperty]
            public DateTime? lastContact = default(DateTime?);
        }
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class ListResponse : API.Common.ResponseBase
        {
            /// <summary>
            /// count is its own field and is not computed from devices anywhere in this code, so it
            /// need not match devices.Count.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public Int32 count = default(Int32);

            /// <summary>
            /// Starts as an empty list, so a newly constructed response can be iterated without a
            /// null check.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public List<ListResponseEntry> devices = new List<ListResponseEntry>();
        }
        public static ListResponse List(API.Common.ApiContext context, ListRequest request)
        {
            return context.call<ListResponse>("/api/device/list", request);
        }


        /// <summary>
        /// Every field is optional and either nullable or a reference type; mac and platformArch
        /// appear only in this type, not in any response.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class RegisterRequest : RequestBase
        {
            [Galdezo.Json.JsonProperty]
            public Guid? sessionId = default(Guid?);

            [Galdezo.Json.JsonProperty]
            public String name = default(String);

            [Galdezo.Json.JsonProperty]
            public String fqdn = default(String);

            [Galdezo.Json.JsonProperty]
            public String ip = default(String);

            [Galdezo.Json.JsonProperty]
            public String mac = default(String);

            [Galdezo.Json.JsonProperty]
            public String agentVersion = default(String);

            [Galdezo.Json.JsonProperty]
            public String platform = default(String);

            [Galdezo.Json.JsonProperty]
            public String platformArch = default(String);

            [Galdezo.Json.JsonProperty]
            public Int32? platformType = default(Int32?);

            [Galdezo.Json.JsonProperty]
            public String platformVersion = default(String);
        }

        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class RegisterResponse : API.Common.ResponseBase
        {
            /// <summary>
            /// Every field is nullable, so a response without zoneId, locationId or deviceId leaves
            /// them null rather than holding a default Guid.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public Guid? zoneId = default(Guid?);

            [Galdezo.Json.JsonProperty]
            public Guid? locationId = default(Guid?);

            [Galdezo.Json.JsonProperty]
            public String identity = default(String);

            [Galdezo.Json.JsonProperty]
            public Guid? deviceId = default(Guid?);
        }

        /// <summary>
        /// This is an overload of Get, picked by the RegisterRequest argument type. It posts to
        /// /api/device/register, not /api/device/get, so the request type a caller passes decides
        /// which endpoint is reached.
        /// </summary>
        public static RegisterResponse Get(API.Common.ApiContext context, RegisterRequest request)
        {
            return context.call<RegisterResponse>("/api/device/register", request);
        }

        /// <summary>
        /// Both fields are optional: identity is a string and deviceId a nullable Guid, so either
        /// can be left unset.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class RemoteRequest : RequestBase
        {
            [Galdezo.Json.JsonProperty]
            public String identity = default(String);

            [Galdezo.Json.JsonProperty]
            public Guid? deviceId = default(Guid?);
        }

        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class RemotePackageInfo
        {
            [Galdezo.Json.JsonProperty]
            public Guid packageId = default(Guid);

            [Galdezo.Json.JsonProperty]
            public Guid? icon = default(Guid?);

            /// <summary>
            /// version is a Guid here, not a string as in ListResponseEntry.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public Guid version = default(Guid);

            [Galdezo.Json.JsonProperty]
            public String name = default(String);
        }

        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class RemotePlatform
        {
            /// <summary>
            /// sessionId is an Int32 here, unlike the Guid? sessionId of RegisterRequest and
            /// Session.ListResponseEntry.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public Int32 sessionId = default(Int32);

            [Galdezo.Json.JsonProperty]
            public String username = default(String);
        }

        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class RemoteDeviceInfo
        {
            [Galdezo.Json.JsonProperty]
            public Guid deviceId = default(Guid);

            /// <summary>
            /// platform is a nested object here, whereas the other device types hold platform as a
            /// string.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public RemotePlatform platform = default(RemotePlatform);

            [Galdezo.Json.JsonProperty]
            public String name = default(String);

            /// <summary>
            /// ip is an array of strings here, while the other types hold a single ip string.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public String[] ip = default(String[]);

            [Galdezo.Json.JsonProperty]
            public String fqdn = default(String);

            [Galdezo.Json.JsonProperty]
            public List<RemotePackageInfo> packages = new List<RemotePackageInfo>();
        }

        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class RemoteResponse : API.Common.ResponseBase
        {
            [Galdezo.Json.JsonProperty]
            public List<RemoteDeviceInfo> devices = new List<RemoteDeviceInfo>();
        }

        /// <summary>
        /// This third Get overload is chosen by the RemoteRequest argument type. It posts to
        /// /api/device/remote and yields a list of RemoteDeviceInfo entries rather than one device.
        /// </summary>
        public static RemoteResponse Get(API.Common.ApiContext context, RemoteRequest request)
        {
            return context.call<RemoteResponse>("/api/device/remote", request);
        }

        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            [Galdezo.Json.JsonProperty(Required = true)]
            public Guid deviceId = default(Guid);

        }

        /// <summary>
        /// Uses the untyped context.call, so nothing the server sends back reaches the caller
        /// through this method.
        /// </summary>
        public static void Remove(API.Common.ApiContext context, RemoveRequest request)
        {
            context.call("/api/device/remove", request);
        }


        /// <summary>
        /// Declares no fields of its own; anything serialized comes from RequestBase.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class UnregisterRequest : RequestBase
        {
        }
        public static void Unregister(API.Common.ApiContext context, UnregisterRequest request)
        {
            context.call("/api/device/unregister", request);
        }

        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class WakeRequest : RequestBase
        {
            /// <summary>
            /// Takes an array of device ids, so one call can cover several devices.
            /// </summary>
            [Galdezo.Json.JsonProperty(Required = true)]
            public Guid[] devices = default(Guid[]);
        }

        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class WakeResponse : API.Common.ResponseBase
        {
            /// <summary>
            /// The call yields a single taskId covering the whole request, not a result per device.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public Guid taskId = default(Guid);
        }
        public static WakeResponse Wake(API.Common.ApiContext context, WakeRequest request)
        {
            return context.call<WakeResponse>("/api/device/wake", request);
        }

        /// <summary>
        /// Inside this class, the unqualified names ListRequest, ListResponseEntry and ListResponse
        /// refer to the nested types and hide the Device-level types of the same names. Outside it,
        /// they must be written as Device.Session.ListRequest and so on.
        /// </summary>
        public static class Session
        {
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ListRequest : RequestBase
            {
                /// <summary>
                /// Optional; when left null, the request names no device.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public Guid? deviceId = default(Guid?);
            }

            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                [Galdezo.Json.JsonProperty]
                public Guid? sessionId = default(Guid?);

                [Galdezo.Json.JsonProperty]
                public API.Common.JsonIdentityBase identity = default(API.Common.JsonIdentityBase);

                /// <summary>
                /// A numeric session id kept alongside the Guid sessionId; both are nullable and
                /// may be absent independently.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public Int32? deviceSessionId = default(Int32?);
            }

            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ListResponse : API.Common.ResponseBase
            {
                [Galdezo.Json.JsonProperty]
                public List<ListResponseEntry> sessions = new List<ListResponseEntry>();
            }

            /// <summary>
            /// Posts to /api/device/session/list and returns the sessions parsed as this class's
            /// ListResponse, not Device.ListResponse.
            /// </summary>
            public static ListResponse List(API.Common.ApiContext context, ListRequest request)
            {
                return context.call<ListResponse>("/api/device/session/list", request);
            }
        }

    }
}
