/*
 * Wraps two server-content API calls as typed static methods that hand a method constant and a
 * request object to ApiContext.Request and return its typed result. Both methods are named Status,
 * so the compiler picks one by the request type: a StatusRequest sends SERVER_CONTENT_STATUS and a
 * VerifyRequest sends SERVER_CONTENT_VERIFY. The nested classes are the opt-in JSON shapes for
 * these calls, and each request is keyed by a required server Guid.
 */
using System;

using Galdezo.API.Common;
using Galdezo.Cache;
using Galdezo.Json;

namespace Galdezo.API.Server
{
    public static partial class Server
    {
        #region Subclasses

        public static class Content
        {
            #region Methods

            public static StatusResponse Status( ApiContext context, StatusRequest request )
            {
                return context.Request<StatusRequest, StatusResponse>( ApiMethods.SERVER_CONTENT_STATUS, request );
            }

            /// <summary>
            /// Shares the name Status with the method above; passing a VerifyRequest selects this
            /// overload, which sends the verify method constant and yields a VerifyResponse
            /// carrying a taskId.
            /// </summary>
            public static VerifyResponse Status( ApiContext context, VerifyRequest request )
            {
                return context.Request<VerifyRequest, VerifyResponse>( ApiMethods.SERVER_CONTENT_VERIFY, request );
            }

            #endregion

            #region Subclasses

            //SERVER_CONTENT_STATUS
            [JsonObject( MemberSerialization.OptIn )]
            public class StatusRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid serverId;
            }

            [JsonObject( MemberSerialization.OptIn )]
            public class StatusResponse : ResponseBase
            {
                [JsonProperty]
                public int available;

                [JsonProperty]
                public int queued;

                [JsonProperty]
                public int progress;

                [JsonProperty]
                public int total;
            }

            //SERVER_CONTENT_VERIFY
            [JsonObject( MemberSerialization.OptIn )]
            public class VerifyRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid serverId;

                [JsonProperty]
                public int flags;
            }

            [JsonObject( MemberSerialization.OptIn )]
            public class VerifyResponse : ResponseBase
            {
                [JsonProperty]
                public Guid taskId;
            }

            #endregion
        }

        #endregion
    }
}
