using System;
using System.Collections.Generic;
using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    public static class Approval
    {
        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class ListRequest : List.Request
        {
            
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class ListResponseEntry
        {
            [JSON.JsonProperty]
            public Guid packageId;

            [JSON.JsonProperty]
            public string name;

            [JSON.JsonProperty]
            public Galdezo.API.Common.JsonIdentityBase identity;

            [JSON.JsonProperty]
            public ApprovalStatus status;

            [JSON.JsonProperty]
            public DateTime requestTime;

            [JSON.JsonProperty]
            public string requestDesc;

            [JSON.JsonProperty]
            public DateTime? modifiedTime;

            [JSON.JsonProperty]
            public Galdezo.API.Common.JsonIdentityBase modifiedIdentity;

            [JSON.JsonProperty]
            public string modifiedDesc;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class ListResponse : Galdezo.API.Common.ResponseBase
        {
            [JSON.JsonProperty]
            public int count;

            [JSON.JsonProperty]
            public List<ListResponseEntry> approvals = new List<ListResponseEntry>();
        }

        public static ListResponse List(ApiContext context, ListRequest request)
        {
            return (ListResponse)context.Execute("", request, typeof(ListResponse));
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class AcceptRequestItem
        {
            [JSON.JsonProperty(Required = true)]
            public Guid packageId;
            [JSON.JsonProperty(Required = true)]
            public string identity;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class AcceptRequest : RequestBase
        {
            [JSON.JsonProperty]
            public List<AcceptRequestItem> requests = new List<AcceptRequestItem>();
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class AcceptResponseItem : Galdezo.API.Common.ResponseBase
        {
            [JSON.JsonProperty]
            public Guid packageId;
            [JSON.JsonProperty]
            public string identity;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class AcceptResponse : Galdezo.API.Common.ResponseBase
        {
            [JSON.JsonProperty]
            public List<AcceptResponseItem> requests = new List<AcceptResponseItem>();
        }

        public static AcceptResponse Accept(ApiContext context, AcceptRequest request)
        {
            return (AcceptResponse)context.Execute("", request, typeof(AcceptResponse));
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RemoveRequestItem
        {
            [JSON.JsonProperty(Required = true)]
            public Guid packageId;
            [JSON.JsonProperty(Required = true)]
            public string identity;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RemoveRequest : RequestBase
        {
            [JSON.JsonProperty]
            public List<RemoveRequestItem> requests = new List<RemoveRequestItem>();
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RemoveResponseItem : Galdezo.API.Common.ResponseBase
        {
            [JSON.JsonProperty]
            public Guid packageId;
            [JSON.JsonProperty]
            public string identity;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RemoveResponse : Galdezo.API.Common.ResponseBase
        {
            [JSON.JsonProperty]
            public List<RemoveResponseItem> requests = new List<RemoveResponseItem>();
        }

        public static RemoveResponse Remove(ApiContext context, RemoveRequest request)
        {
            return (RemoveResponse)context.Execute("", request, typeof(RemoveResponse));
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RejectRequestItem
        {
            [JSON.JsonProperty(Required = true)]
            public Guid packageId;
            [JSON.JsonProperty(Required = true)]
            public string identity;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RejectRequest : RequestBase
        {
            [JSON.JsonProperty]
            public string description;
            [JSON.JsonProperty]
            public List<RejectRequestItem> requests = new List<RejectRequestItem>();
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RejectResponseItem : Galdezo.API.Common.ResponseBase
        {
            [JSON.JsonProperty]
            public Guid packageId;
            [JSON.JsonProperty]
            public string identity;
        }

        [JSON.JsonObject(MemberSerialization = JSON.MemberSerialization.OptOut)]
        public class RejectResponse : Galdezo.API.Common.ResponseBase
        {
            [JSON.JsonProperty]
            public List<RejectResponseItem> requests = new List<RejectResponseItem>();
        }

        public static RejectResponse Reject(ApiContext context, RejectRequest request)
        {
            return (RejectResponse)context.Execute("", request, typeof(RejectResponse));
        }
    }

}
