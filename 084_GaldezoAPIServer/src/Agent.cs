using System;
using System.Collections.Generic;
using System.Reflection;
using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    public static class Agent
    {
        static readonly Version version = Assembly.GetAssembly(typeof(Agent)).GetName().Version;

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class LogoutRequest : RequestBase
        {
            [JSON.JsonProperty]
            public Guid? sessionId;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class LogoutResponse : Galdezo.API.Common.ResponseBase
        {

        }

        public static LogoutResponse Logout(ApiContext context, LogoutRequest request)
        {
            return (LogoutResponse)context.Execute("", request, typeof(LogoutResponse));
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshCredentialRequest
        {
            [JSON.JsonProperty]
            public Guid credentialId;

            [JSON.JsonProperty]
            public CredentialType type;

            [JSON.JsonProperty]
            public string name;

            [JSON.JsonProperty]
            public string username;

            [JSON.JsonProperty]
            public string password;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshUserRequest
        {
            [JSON.JsonProperty]
            public Guid sessionId;

            [JSON.JsonProperty(Ignore=JSON.IgnoreCondition.OnNull)]
            public int? platformSessionId;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public string platformUsername;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public string clientAddress;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public RefreshCredentialRequest[] credentials;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshRequestRegister
        {
            [JSON.JsonProperty(Required = true)]
            public int type;
            
            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public string username;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public string password;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshMessageRequest
        {
            [JSON.JsonProperty(Required = true)]
            public string type;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public string identity;

            [JSON.JsonProperty]
            public DateTime created;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public string data;

            [JSON.JsonProperty]
            public List<Guid> entities;
        }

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

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshRequest : RequestBase
        {
            [JSON.JsonProperty]
            public Version version = Agent.version;

            [JSON.JsonProperty]
            public RefreshFlags flags;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public RefreshUserRequest user;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public RefreshUserRequest[] sessions;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public RefreshRequestRegister register;

            [JSON.JsonProperty(Ignore=JSON.IgnoreCondition.OnNull)]
            public Galdezo.Inventory.Inventory inventory;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public List<Guid> packages;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public List<RefreshMessageRequest> messages;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshPackageIconsResponse
        {
            [JSON.JsonProperty]
            public bool workspace;

            [JSON.JsonProperty]
            public bool desktop;

            [JSON.JsonProperty]
            public bool taskBar;

            [JSON.JsonProperty]
            public bool startMenu;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshPackageStateResponse
        {
            [JSON.JsonProperty(Required = true)]
            public Guid packageId;

            [JSON.JsonProperty]
            public Guid? zoneId;

            [JSON.JsonProperty]
            public string name;

            [JSON.JsonProperty]
            public string altName;

            [JSON.JsonProperty]
            public Guid? icon;

            [JSON.JsonProperty]
            public bool autoLaunch;

            [JSON.JsonProperty]
            public bool favorite;

            [JSON.JsonProperty]
            public Guid? version;
            
            [JSON.JsonProperty(Name="new")]
            public bool @new;
            
            [JSON.JsonProperty]
            public int? status;
            
            [JSON.JsonProperty]
            public int? position;
            
            [JSON.JsonProperty]
            public bool editable;
            
            [JSON.JsonProperty]
            public bool removable;
            
            [JSON.JsonProperty]
            public int? rating;
            
            [JSON.JsonProperty]
            public bool web;

            [JSON.JsonProperty]
            public List<Guid> categories;

            [JSON.JsonProperty]
            public RefreshPackageIconsResponse icons;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshEventResponse
        {
            [JSON.JsonProperty(Required = true)]
            public EventType type;
            
            [JSON.JsonProperty(Required = true)]
            public Guid entityId;
            
            [JSON.JsonProperty(Required = true)]
            public EntityType entityType;
            
            [JSON.JsonProperty(Ignore=JSON.IgnoreCondition.OnNull)]
            public string data;

            [JSON.JsonProperty  ]
            public int delay;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshUserResponse
        {
            [JSON.JsonProperty]
            public string identity;

            [JSON.JsonProperty]
            public Galdezo.API.Common.JsonIdentityBase identityInfo;

            [JSON.JsonProperty]
            public bool updated;
            
            [JSON.JsonProperty(Ignore=JSON.IgnoreCondition.OnNull)]
            public RefreshLocationResponse location;
            
            [JSON.JsonProperty(Ignore=JSON.IgnoreCondition.OnNull)]
            public Server.Common.VariableSet variableSet;
            
            [JSON.JsonProperty(Ignore=JSON.IgnoreCondition.OnNull)]
            public List<RefreshEventResponse> events;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public List<RefreshPackageStateResponse> packages;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public List<RefreshCredentialResponse> credentials;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshLocationResponse
        {
            [JSON.JsonProperty]
            public Guid locationId;
            
            [JSON.JsonProperty]
            public string name;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshDeploymentResponse
        {
            [JSON.JsonProperty]
            public Guid packageId;

            [JSON.JsonProperty]
            public string name;

            [JSON.JsonProperty]
            public string description;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshDeviceResponse
        {
            [JSON.JsonProperty]
            public Guid deviceId;
            
            [JSON.JsonProperty]
            public Guid zoneId;
            
            [JSON.JsonProperty(Ignore=JSON.IgnoreCondition.OnNull)]
            public RefreshLocationResponse location;
            
            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public Server.Common.VariableSet variableSet;
            
            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public List<RefreshEventResponse> events;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public List<RefreshDeploymentResponse> deployments;

            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public List<RefreshCredentialResponse> credentials;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshCredentialResponse
        {
            [JSON.JsonProperty]
            public Guid credentialId;
            
            [JSON.JsonProperty]
            public CredentialType type;

            [JSON.JsonProperty]
            public string name;
            
            [JSON.JsonProperty]
            public string username;
            
            [JSON.JsonProperty]
            public string password;
        }
        
        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RefreshResponse : Galdezo.API.Common.ResponseBase
        {
            [JSON.JsonProperty]
            public Version version = new Version(Common.Constants.VERSION_STRING);

            [JSON.JsonProperty(Ignore=JSON.IgnoreCondition.OnNull)]
            public RefreshUserResponse user;
            
            [JSON.JsonProperty(Ignore=JSON.IgnoreCondition.OnNull)]
            public RefreshDeviceResponse device;
            
            [JSON.JsonProperty(Ignore = JSON.IgnoreCondition.OnNull)]
            public List<Common.Package> packages;
        }

        public static RefreshResponse Refresh(ApiContext context, RefreshRequest request)
        {
            return (RefreshResponse)context.Execute("", request, typeof(RefreshResponse));
        }

        public static class Action
        {
            [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
            public class ExecuteRequest : RequestBase
            {
                [JSON.JsonProperty]
                public string identity;

                [JSON.JsonProperty]
                public Guid? sessionId;

                [JSON.JsonProperty]
                public Guid actionId;
            }

            [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
            public class ExecuteResponse : Galdezo.API.Common.ResponseBase
            {

            }

            public static ExecuteResponse Execute(ApiContext context, ExecuteRequest request)
            {
                return (ExecuteResponse)context.Execute("", request, typeof(ExecuteResponse));
            }
        }

        public static class Package
        {
            [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
            public class LaunchRequest : RequestBase
            {
                [JSON.JsonProperty]
                public Guid? sessionId;

                [JSON.JsonProperty]
                public string identity;

                [JSON.JsonProperty]
                public Guid packageId;

                [JSON.JsonProperty]
                public Guid version;
            }

            [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
            public class LaunchResponse : Galdezo.API.Common.ResponseBase
            {

            }

            public static LaunchResponse Launch(ApiContext context, LaunchRequest request)
            {
                return (LaunchResponse)context.Execute("", request, typeof(LaunchResponse));
            }

            [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
            public class ListRequest : RequestBase
            {
                [JSON.JsonProperty]
                public Guid? sessionId;
                
            }            

            [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
            public class ListResponseEntry
            {
                [JSON.JsonProperty]
                public Guid packageId;

                [JSON.JsonProperty]
                public Guid version;

                [JSON.JsonProperty]
                public bool autoLaunch;

                [JSON.JsonProperty]
                public bool autoInstall;
            }

            [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
            public class ListResponse : Galdezo.API.Common.ResponseBase
            {
                [JSON.JsonProperty]
                public string identity;

                [JSON.JsonProperty]
                public List<ListResponseEntry> packages = new List<ListResponseEntry>();
                
            }


            public static ListResponse List(ApiContext context, ListRequest request)
            {
                return (ListResponse)context.Execute("", request, typeof(ListResponse));
            }
        }
    }
}
