using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Retrieval of Privileges.
    /// Privilege is a specific permission for a user or group to perform certain
    /// actions.
    /// </summary>
    public static class Privilege
    {
        /// <summary>
        /// Gets the Privileges visible for this Session.
        /// </summary>
        public static ListResponse List(API.Common.ApiContext context)
        {
            return (ListResponse)ZoneInfo.SendRequest(context, "<privilege list path>", null, typeof(ListResponse), null);
        }

        /// <summary>
        /// Returns the list of privileges
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponse : ResponseBase
        {
            /// <summary>
            /// List of privileges
            /// </summary>
            [JsonProperty]
            public String[] privileges;
        }
    }
}
