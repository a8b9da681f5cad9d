using System;
using System.Collections.Generic;
using Galdezo.Inventory;

namespace Galdezo.API.Server
{
    public static class Device
    {
        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
            [Galdezo.JSON.JsonProperty(Required = true)]
            public Guid deviceId = default(Guid);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class GetResponse : API.Common.ResponseBase
        {
            [Galdezo.JSON.JsonProperty]
            public String name = default(String);

            [Galdezo.JSON.JsonProperty]
            public String fqdn = default(String);

            [Galdezo.JSON.JsonProperty]
            public String ip = default(String);

            [Galdezo.JSON.JsonProperty]
            public String platform = default(String);

            [Galdezo.JSON.JsonProperty]
            public String platformName = default(String);

            [Galdezo.JSON.JsonProperty]
            public Int32? platformType = default(Int32?);

            [Galdezo.JSON.JsonProperty]
            public String platformVersion = default(String);

            [Galdezo.JSON.JsonProperty]
            public String model = default(String);

            [Galdezo.JSON.JsonProperty]
            public String manufacturer = default(String);

            [Galdezo.JSON.JsonProperty]
            public String agentVersion = default(String);

            [Galdezo.JSON.JsonProperty]
            public DateTime? lastContact = default(DateTime?);
        }

        public static GetResponse Get(Common.ApiContext context, GetRequest request)
        {
            return context.call<GetResponse>("/api/device/get", request);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class ListRequest : List.Request
        {
            [Galdezo.JSON.JsonProperty]
            public string text = default(string);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class ListResponseEntry
        {
            [Galdezo.JSON.JsonProperty]
            public Guid deviceId = default(Guid);

            [Galdezo.JSON.JsonProperty]
            public String name = default(String);

            [Galdezo.JSON.JsonProperty]
            public String fqdn = default(String);

            [Galdezo.JSON.JsonProperty]
            public String ip = default(String);

            [Galdezo.JSON.JsonProperty]
            public String version = default(String);

            [Galdezo.JSON.JsonProperty]
            public String platform = default(String);

            [Galdezo.JSON.JsonProperty]
            public String platformName = default(String);

            [Galdezo.JSON.JsonProperty]
            public Int32? platformType = default(Int32?);

            [Galdezo.JSON.JsonProperty]
            public String platformVersion = default(String);

            [Galdezo.JSON.JsonProperty]
            public DateTime? lastContact = default(DateTime?);
        }
        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class ListResponse : API.Common.ResponseBase
        {
            [Galdezo.JSON.JsonProperty]
            public Int32 count = default(Int32);

            [Galdezo.JSON.JsonProperty]
            public List<ListResponseEntry> devices = new List<ListResponseEntry>();
        }
        public static ListResponse List(Common.ApiContext context, ListRequest request)
        {
            return context.call<ListResponse>("/api/device/list", request);
        }


        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class RegisterRequest : RequestBase
        {
            [Galdezo.JSON.JsonProperty]
            public Guid? sessionId = default(Guid?);

            [Galdezo.JSON.JsonProperty]
            public String name = default(String);

            [Galdezo.JSON.JsonProperty]
            public String fqdn = default(String);

            [Galdezo.JSON.JsonProperty]
            public String ip = default(String);

            [Galdezo.JSON.JsonProperty]
            public String mac = default(String);

            [Galdezo.JSON.JsonProperty]
            public String agentVersion = default(String);

            [Galdezo.JSON.JsonProperty]
            public String platform = default(String);

            [Galdezo.JSON.JsonProperty]
            public String platformArch = default(String);

            [Galdezo.JSON.JsonProperty]
            public Int32? platformType = default(Int32?);

            [Galdezo.JSON.JsonProperty]
            public String platformVersion = default(String);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class RegisterResponse : API.Common.ResponseBase
        {
            [Galdezo.JSON.JsonProperty]
            public Guid? zoneId = default(Guid?);

            [Galdezo.JSON.JsonProperty]
            public Guid? locationId = default(Guid?);

            [Galdezo.JSON.JsonProperty]
            public String identity = default(String);

            [Galdezo.JSON.JsonProperty]
            public Guid? deviceId = default(Guid?);
        }

        public static RegisterResponse Get(Common.ApiContext context, RegisterRequest request)
        {
            return context.call<RegisterResponse>("/api/device/register", request);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class RemoteRequest : RequestBase
        {
            [Galdezo.JSON.JsonProperty]
            public String identity = default(String);

            [Galdezo.JSON.JsonProperty]
            public Guid? deviceId = default(Guid?);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class RemotePackageInfo
        {
            [Galdezo.JSON.JsonProperty]
            public Guid packageId = default(Guid);

            [Galdezo.JSON.JsonProperty]
            public Guid? icon = default(Guid?);

            [Galdezo.JSON.JsonProperty]
            public Guid version = default(Guid);

            [Galdezo.JSON.JsonProperty]
            public String name = default(String);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class RemotePlatform
        {
            [Galdezo.JSON.JsonProperty]
            public Int32 sessionId = default(Int32);

            [Galdezo.JSON.JsonProperty]
            public String username = default(String);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class RemoteDeviceInfo
        {
            [Galdezo.JSON.JsonProperty]
            public Guid deviceId = default(Guid);

            [Galdezo.JSON.JsonProperty]
            public RemotePlatform platform = default(RemotePlatform);

            [Galdezo.JSON.JsonProperty]
            public String name = default(String);

            [Galdezo.JSON.JsonProperty]
            public String[] ip = default(String[]);

            [Galdezo.JSON.JsonProperty]
            public String fqdn = default(String);

            [Galdezo.JSON.JsonProperty]
            public List<RemotePackageInfo> packages = new List<RemotePackageInfo>();
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class RemoteResponse : API.Common.ResponseBase
        {
            [Galdezo.JSON.JsonProperty]
            public List<RemoteDeviceInfo> devices = new List<RemoteDeviceInfo>();
        }

        public static RemoteResponse Get(Common.ApiContext context, RemoteRequest request)
        {
            return context.call<RemoteResponse>("/api/device/remote", request);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            [Galdezo.JSON.JsonProperty(Required = true)]
            public Guid deviceId = default(Guid);

        }

        public static void Remove(Common.ApiContext context, RemoveRequest request)
        {
            context.call("/api/device/remove", request);
        }


        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class UnregisterRequest : RequestBase
        {
        }
        public static void Unregister(Common.ApiContext context, UnregisterRequest request)
        {
            context.call("/api/device/unregister", request);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class WakeRequest : RequestBase
        {
            [Galdezo.JSON.JsonProperty(Required = true)]
            public Guid[] devices = default(Guid[]);
        }

        [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
        public class WakeResponse : API.Common.ResponseBase
        {
            [Galdezo.JSON.JsonProperty]
            public Guid taskId = default(Guid);
        }
        public static WakeResponse Wake(Common.ApiContext context, WakeRequest request)
        {
            return context.call<WakeResponse>("/api/device/wake", request);
        }

        public static class Session
        {
            [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
            public class ListRequest : RequestBase
            {
                [Galdezo.JSON.JsonProperty]
                public Guid? deviceId = default(Guid?);
            }

            [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                [Galdezo.JSON.JsonProperty]
                public Guid? sessionId = default(Guid?);

                [Galdezo.JSON.JsonProperty]
                public API.Common.JsonIdentityBase identity = default(API.Common.JsonIdentityBase);

                [Galdezo.JSON.JsonProperty]
                public Int32? deviceSessionId = default(Int32?);
            }

            [Galdezo.JSON.JsonObject(MemberSerialization = Galdezo.JSON.MemberSerialization.OptIn)]
            public class ListResponse : API.Common.ResponseBase
            {
                [Galdezo.JSON.JsonProperty]
                public List<ListResponseEntry> sessions = new List<ListResponseEntry>();
            }

            public static ListResponse List(Common.ApiContext context, ListRequest request)
            {
                return context.call<ListResponse>("/api/device/session/list", request);
            }
        }

    }
}
