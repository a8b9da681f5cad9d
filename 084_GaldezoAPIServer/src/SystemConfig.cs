/*
 * Exposes system configuration variables through static list, set and unset calls, each passing a
 * method constant and a request to ApiContext.Request; only List returns a typed response. The
 * nested classes are the opt-in JSON shapes: list entries report a name, a value, whether it is
 * inherited and a force flag, and the set and unset requests can name an entity by a nullable
 * Guid.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

using Galdezo.API.Common;
using Galdezo.Inventory;
using Galdezo.Logger;



    namespace Galdezo.API.Server
{
    public static class SystemConfig
    {
        #region Methods

        public static ListResponse List(ApiContext context, ListRequest request )
        {
            return context.Request<ListRequest, ListResponse>( ApiMethods.SYSTEMCONFIG_LIST, request );
        }


        public static void Set(ApiContext context, SetRequest request )
        {
            context.Request( ApiMethods.SYSTEMCONFIG_SET, request );
        }
        
        public static void Unset(ApiContext context, UnsetRequest request )
        {
            context.Request( ApiMethods.SYSTEMCONFIG_UNSET, request );
        }

        #endregion

        #region Subclasses

        //SYSTEMCONFIG_LIST
        [JsonObject( MemberSerialization.OptIn )]
        public class ListRequest : RequestBase
        {
            [JsonProperty]
            public bool zone;
        }

        [JsonObject( MemberSerialization.OptIn )]
        public class ListResponseEntry
        {
            [JsonProperty]
            public bool inherited;

            [JsonProperty]
            public string name;

            /// <summary>
            /// Typed object, so a listed value comes back as whatever JSON value the response held,
            /// whereas SetRequestEntry and SetRequest send values as strings.
            /// </summary>
            [JsonProperty]
            public object value;

            [JsonProperty]
            public bool force;
        }

        [JsonObject( MemberSerialization.OptIn )]
        public class ListResponse : ResponseBase
        {
            [JsonProperty]
            public List<ListResponseEntry> variables = new List<ListResponseEntry>();
        }

        //SYSTEMCONFIG_SET
        [JsonObject( MemberSerialization.OptIn )]
        public class SetRequestEntry 
        {
            [JsonProperty]
            public string name;
            [JsonProperty]
            public string value;
            [JsonProperty]
            public bool force;
        }

        /// <summary>
        /// Carries a single name, value and force alongside a variables array of the same triple,
        /// so one request can describe one variable or several; every field starts unset and the
        /// caller fills the form it needs.
        /// </summary>
        [JsonObject( MemberSerialization.OptIn )]
        public class SetRequest : RequestBase
        {
            /// <summary>
            /// Nullable, so a set request can leave the target entity unset.
            /// </summary>
            [JsonProperty]
            public Guid? entityId;

            [JsonProperty]
            public string name;

            [JsonProperty]
            public string value;

            [JsonProperty]
            public bool force;

            [JsonProperty]
            public SetRequestEntry[] variables;
        }


        //SYSTEMCONFIG_UNSET
        [JsonObject( MemberSerialization.OptIn )]
        public class UnsetRequest : RequestBase
        {
            /// <summary>
            /// Nullable like SetRequest.entityId, so the entity can be left unset here as well.
            /// </summary>
            [JsonProperty]
            public Guid? entityId;

            [JsonProperty]
            public string name;
        }

        #endregion
    }
}
