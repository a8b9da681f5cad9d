using System;
using System.Collections.Generic; //Needed for List type.
using Galdezo.API.Common; //Needed for ApiContext type.
using Galdezo.Json; //Needed for JSON object serialization attributes.

namespace Galdezo.API.Server
{
    public static class Zone
    {
        //Answer a Add API request.
        //Answers the resource identifier.
        public static Zone.AddResponse Add(ApiContext context, Zone.AddRequest request)
        {
            return (Zone.AddResponse)ApiCall.Request(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..éîöðã÷ï÷ïð", 59309), request, typeof(Zone.AddResponse), null);
        }

        //Answer a Get API request.
        //Answers the server supplied resource contents.
        public static Zone.GetResponse Get(ApiContext context, Zone.GetRequest request)
        {
            return (Zone.GetResponse)ApiCall.Request(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..éîöðãîôåìì", 57585), request, typeof(Zone.GetResponse), null);
        }

        //Answer a List API request.
        //Answers the server list of resources.
        public static Zone.ListResponse List(ApiContext context, Zone.ListRequest request)
        {
            return (Zone.ListResponse)ApiCall.Request(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..éîöðäãöëïï", 60825), request, typeof(Zone.ListResponse), null);
        }

        //Answer a Modify API request.
        public static void Modify(ApiContext context, Zone.ModifyRequest request)
        {
            ApiCall.Execute(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..éîöðãæïäéæù", 62168), request, null);
        }

        //Answer a Remove API request.
        public static void Remove(ApiContext context, Zone.RemoveRequest request)
        {
            ApiCall.Execute(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..éîöðãçîôðôå", 60959), request, null);
        }

        //API request JSON for zone AddRequestPrivilege.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddRequestPrivilege
        {
            //The name of the entity to apply the permissions to.
            [JsonProperty()]
            public string identity;

            //The privileges.
            [JsonProperty()]
            public string[] privileges;

            //Answer new AddRequestPrivilege.
            public AddRequestPrivilege()
            {
                return;
            }
        }

        //API request JSON for zone Add.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddRequest : RequestBase
        {
            //The type of zone.
            [JsonProperty(Required = true)]
            public ZoneType type;

            //The display name of the zone.
            [JsonProperty(Required = true)]
            public string name;

            //The icon that should be used to display the zone, if not set this defaults to the clients default zone icon.
            [JsonProperty()]
            public Nullable<Guid> icon;

            //The custom URL that will point to this zone.
            [JsonProperty()]
            public string virtualHost;

            //The name used to connect to this zone.
            [JsonProperty()]
            public string userName;

            //The password used for this zone.
            [JsonProperty()]
            public string password;

            //The permissions to set at creating.
            [JsonProperty()]
            public List<AddRequestPrivilege> privileges;

            //Flags if the new zone should be enabled or not.
            [JsonProperty()]
            public bool enabled = true;

            //Answer new AddRequest.
            public AddRequest()
            {
                return;
            }
        }

        //API response JSON for zone Add.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            //The zone identifier.
            [JsonProperty()]
            public Guid zoneId;

            //Answer new AddResponse.
            public AddResponse()
            {
                return;
            }
        }

        //API request JSON for zone Get.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
            //The zone identifier.
            [JsonProperty(Required = true)]
            public Guid zoneId;

            //Answer new GetRequest.
            public GetRequest()
            {
                return;
            }
        }

        //API response JSON for zone Get.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetResponse : ResponseBase
        {
            //The display name of the zone.
            [JsonProperty()]
            public string name;

            //The icon that should be used to display the zone, if not set this defaults to the clients default zone icon.
            [JsonProperty()]
            public Nullable<Guid> icon;

            //The name of the file that contains the icon used to display the zone, if not set this defaults to the clients default zone icon.
            [JsonProperty()]
            public string iconFile;

            //If the zone has been enabled.
            [JsonProperty()]
            public bool enabled;

            //The custom URL that will point to this zone.
            [JsonProperty()]
            public string virtualHost;

            //Answer new GetResponse.
            public GetResponse()
            {
                return;
            }
        }

        public static class License
        {
            //Answer a License Activate API request.
            public static Zone.License.ActivateResponse Activate(ApiContext context, Zone.License.ActivateRequest request)
            {
                return (Zone.License.ActivateResponse)ApiCall.Request(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..ìéãåîóåéïôá÷ï÷ïð", 57686), request, typeof(Zone.License.ActivateResponse), null);
            }

            //Answer a License Get API request.
            //Answers the zone license details.
            public static Zone.License.GetResponse Get(ApiContext context, Zone.License.GetRequest request)
            {
                return (Zone.License.GetResponse)ApiCall.Request(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..ìéãåîóåéïôáîôåôæïâ", 58953), request, typeof(Zone.License.GetResponse), null);
            }

            //Answer a License Refresh API request.
            public static Zone.License.RefreshResponse Refresh(ApiContext context, Zone.License.RefreshRequest request)
            {
                return (Zone.License.RefreshResponse)ApiCall.Request(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..ìéãåîóåéïôá÷ï÷ïð", 62658), request, typeof(Zone.License.RefreshResponse), null);
            }

            //Answer a License Remove API request.
            public static void Remove(ApiContext context, Zone.License.RemoveRequest request)
            {
                ApiCall.Execute(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..ìéãåîóåçîôðôå", 58456), request, null);
            }

            //Answer a License Set API request.
            public static void Set(ApiContext context, Zone.License.SetRequest request)
            {
                ApiCall.Execute(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðð..ìéãåîóåãæïäéæù", 62505), request, null);
            }

            //API request JSON for zone License Activate.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ActivateRequest : RequestBase
            {
                //The zone identifier, if not supplied the default zone identifier is used.
                [JsonProperty()]
                public Nullable<Guid> zoneId;

                //The license key to use.
                [JsonProperty()]
                public string key;

                //Answer new ActivateRequest.
                public ActivateRequest()
                {
                    return;
                }
            }

            //API response JSON for zone License Activate.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ActivateResponse : ResponseBase
            {
                //The unique task identifier which can be used to trace the request task in the administrative task log.
                [JsonProperty()]
                public Guid taskId;

                //Answer new ActivateResponse.
                public ActivateResponse()
                {
                    return;
                }
            }

            //API request JSON for zone License Get.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetRequest : RequestBase
            {
                //The zone identifier, if not supplied the default zone identifier is used.
                [JsonProperty()]
                public Nullable<Guid> zoneId;

                //Answer new GetRequest.
                public GetRequest()
                {
                    return;
                }
            }

            //API response JSON for zone License Get.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponse : ResponseBase
            {
                //The license status.
                [JsonProperty()]
                public FaultCode status;

                //The license holder title.
                [JsonProperty()]
                public string title;

                //The license expiry date.
                [JsonProperty()]
                public Nullable<DateTime> expires;

                //The license request code.
                [JsonProperty()]
                public string requestCode;

                //The virtual host name.
                [JsonProperty()]
                public string virtualHost;

                //The purchasing customer name.
                [JsonProperty()]
                public string licensedTo;

                //The number of named user licenses purchased.
                [JsonProperty()]
                public int namedUsers;

                //Answer new GetResponse.
                public GetResponse()
                {
                    return;
                }
            }

            //API request JSON for zone License Refresh.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RefreshRequest : RequestBase
            {
                //The zone identifier, if not supplied the default zone identifier is used.
                [JsonProperty()]
                public Nullable<Guid> zoneId;

                //Answer new RefreshRequest.
                public RefreshRequest()
                {
                    return;
                }
            }

            //API response JSON for zone License Refresh.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RefreshResponse : ResponseBase
            {
                //The unique task identifier which can be used to trace the request task in the administrative task log.
                [JsonProperty()]
                public Guid taskId;

                //Answer new RefreshResponse.
                public RefreshResponse()
                {
                    return;
                }
            }

            //API request JSON for zone License Remove.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RemoveRequest : RequestBase
            {
                //The zone identifier, if not supplied the default zone identifier is used.
                [JsonProperty()]
                public Nullable<Guid> zoneId;

                //Answer new RemoveRequest.
                public RemoveRequest()
                {
                    return;
                }
            }

            //API request JSON for zone License Set.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class SetRequest : RequestBase
            {
                //The zone identifier, if not supplied the default zone identifier is used.
                [JsonProperty()]
                public Nullable<Guid> zoneId;

                //The encrypted license response (optional).
                [JsonProperty()]
                public string response;

                //Answer new SetRequest.
                public SetRequest()
                {
                    return;
                }
            }
        }

        //API request JSON for the zone list API.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListRequest : List.Request
        {
            //The type of zone.
            [JsonProperty(Required = true)]
            public ZoneType type;

            //Answer new ListRequest.
            public ListRequest()
            {
                return;
            }
        }

        //API response JSON for zone list API members.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponseEntry
        {
            //The zone identifier.
            [JsonProperty()]
            public Guid zoneId;

            //The friendly zone name.
            [JsonProperty()]
            public string name;

            //The icon that should be used to display the zone, if not set this defaults to the clients default zone icon.
            [JsonProperty()]
            public Nullable<Guid> icon;

            //Flags if the zone is enabled.
            [JsonProperty()]
            public bool enabled;

            //The custom URL that will point to this zone.
            [JsonProperty()]
            public string virtualHost;

            //The total number of registered packages.
            [JsonProperty()]
            public int packages;

            //The time when this zone was last logged into, can be used to clean up unused zones.
            [JsonProperty()]
            public Nullable<DateTime> lastLogin;

            //Answer new ListResponseEntry.
            public ListResponseEntry()
            {
                return;
            }
        }

        //API response JSON for the zone list API.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponse : ResponseBase
        {
            //The total count of resources matching the filter, used to handle pagination.
            [JsonProperty()]
            public int count;

            //The list of resources.
            [JsonProperty()]
            public List<ListResponseEntry> zones = new List<ListResponseEntry>();

            //Answer new ListResponse.
            public ListResponse()
            {
                return;
            }
        }

        //API request JSON for zone Modify.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ModifyRequest : RequestBase
        {
            //The zone identifier.
            [JsonProperty(Required = true)]
            public Guid zoneId;

            //The display name of the zone.
            [JsonProperty()]
            public string name;

            //The name of a file which contains the icon to set as descriptor for the zone, the file must be supplied as an attached upload.
            [JsonProperty()]
            public string icon;

            //Flags if the zone should be enabled or disabled.
            [JsonProperty()]
            public Nullable<bool> enabled;

            //The custom fqdn that will point to this zone.
            [JsonProperty()]
            public string virtualHost;

            //Answer new ModifyRequest.
            public ModifyRequest()
            {
                return;
            }
        }

        //API request JSON for zone Remove.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            //The zone identifier.
            [JsonProperty(Required = true)]
            public Guid zoneId;

            //Answer new RemoveRequest.
            public RemoveRequest()
            {
                return;
            }
        }
    }
}
