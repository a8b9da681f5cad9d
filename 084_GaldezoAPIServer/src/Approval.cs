/*
 * Defines the approval calls (list, accept, remove and reject) with their request and response
 * shapes, each sent through ApiContext.Execute and cast to the expected response type. Accept,
 * remove and reject follow one pattern: the request holds a list of packageId and identity items,
 * and the response returns a list of items with the same pair. Each response item derives from
 * ResponseBase just like the envelope, so every item carries its own base response members beside
 * the envelope's. Reject also takes one description that applies to the whole request rather than
 * to each item.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    public static class Approval
    {
        /// <summary>
        /// Takes every field from List.Request and adds none, so paging or filtering belongs to
        /// that base type.
        /// </summary>
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class ListRequest : List.Request
        {
            
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class ListResponseEntry
        {
            [Json.JsonProperty]
            public Guid packageId;

            [Json.JsonProperty]
            public string name;

            /// <summary>
            /// Here identity is a JsonIdentityBase object, whereas the accept, remove and reject
            /// items identify the identity by a plain string.
            /// </summary>
            [Json.JsonProperty]
            public Galdezo.API.Common.JsonIdentityBase identity;

            [Json.JsonProperty]
            public ApprovalStatus status;

            [Json.JsonProperty]
            public DateTime requestTime;

            [Json.JsonProperty]
            public string requestDesc;

            /// <summary>
            /// Nullable, unlike requestTime, so an entry that was never modified can leave this and
            /// the other modified fields empty.
            /// </summary>
            [Json.JsonProperty]
            public DateTime? modifiedTime;

            [Json.JsonProperty]
            public Galdezo.API.Common.JsonIdentityBase modifiedIdentity;

            [Json.JsonProperty]
            public string modifiedDesc;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class ListResponse : Galdezo.API.Common.ResponseBase
        {
            /// <summary>
            /// A separate value from approvals, so nothing in this code keeps count equal to
            /// approvals.Count.
            /// </summary>
            [Json.JsonProperty]
            public int count;

            [Json.JsonProperty]
            public List<ListResponseEntry> approvals = new List<ListResponseEntry>();
        }

        public static ListResponse List(ApiContext context, ListRequest request)
        {
            return (ListResponse)context.Execute("", request, typeof(ListResponse));
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class AcceptRequestItem
        {
            /// <summary>
            /// Both fields are required, so one item names exactly one package for one identity.
            /// </summary>
            [Json.JsonProperty(Required = true)]
            public Guid packageId;
            [Json.JsonProperty(Required = true)]
            public string identity;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class AcceptRequest : RequestBase
        {
            /// <summary>
            /// Starts empty, so a request sent without adding items carries an empty list rather
            /// than null.
            /// </summary>
            [Json.JsonProperty]
            public List<AcceptRequestItem> requests = new List<AcceptRequestItem>();
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class AcceptResponseItem : Galdezo.API.Common.ResponseBase
        {
            [Json.JsonProperty]
            public Guid packageId;
            [Json.JsonProperty]
            public string identity;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class AcceptResponse : Galdezo.API.Common.ResponseBase
        {
            [Json.JsonProperty]
            public List<AcceptResponseItem> requests = new List<AcceptResponseItem>();
        }

        public static AcceptResponse Accept(ApiContext context, AcceptRequest request)
        {
            return (AcceptResponse)context.Execute("", request, typeof(AcceptResponse));
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RemoveRequestItem
        {
            [Json.JsonProperty(Required = true)]
            public Guid packageId;
            [Json.JsonProperty(Required = true)]
            public string identity;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RemoveRequest : RequestBase
        {
            /// <summary>
            /// Like the accept list, this starts empty and is never null after construction.
            /// </summary>
            [Json.JsonProperty]
            public List<RemoveRequestItem> requests = new List<RemoveRequestItem>();
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RemoveResponseItem : Galdezo.API.Common.ResponseBase
        {
            [Json.JsonProperty]
            public Guid packageId;
            [Json.JsonProperty]
            public string identity;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RemoveResponse : Galdezo.API.Common.ResponseBase
        {
            [Json.JsonProperty]
            public List<RemoveResponseItem> requests = new List<RemoveResponseItem>();
        }

        public static RemoveResponse Remove(ApiContext context, RemoveRequest request)
        {
            return (RemoveResponse)context.Execute("", request, typeof(RemoveResponse));
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RejectRequestItem
        {
            [Json.JsonProperty(Required = true)]
            public Guid packageId;
            [Json.JsonProperty(Required = true)]
            public string identity;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RejectRequest : RequestBase
        {
            /// <summary>
            /// One description covers every item in requests; items cannot carry separate
            /// descriptions.
            /// </summary>
            [Json.JsonProperty]
            public string description;
            [Json.JsonProperty]
            public List<RejectRequestItem> requests = new List<RejectRequestItem>();
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RejectResponseItem : Galdezo.API.Common.ResponseBase
        {
            [Json.JsonProperty]
            public Guid packageId;
            [Json.JsonProperty]
            public string identity;
        }

        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class RejectResponse : Galdezo.API.Common.ResponseBase
        {
            [Json.JsonProperty]
            public List<RejectResponseItem> requests = new List<RejectResponseItem>();
        }

        /// <summary>
        /// Sends the shared description and all items in one call; the per-item results come back
        /// in RejectResponse.requests.
        /// </summary>
        public static RejectResponse Reject(ApiContext context, RejectRequest request)
        {
            return (RejectResponse)context.Execute("", request, typeof(RejectResponse));
        }
    }

}
