using Galdezo.API.Common;
using Galdezo.Json;
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Logger;

namespace Galdezo.API.Server
{
    public static class ActionSet
    {
        /// <summary>
        /// Actions
        /// </summary>
        public static class Action
        {
            #region Add
            /// <summary>
            /// Filter
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequestFilter
            {
                /// <summary>
                /// Filter Type
                /// </summary>
                [JsonProperty]
                public string type;

                /// <summary>
                /// Type Value
                /// </summary>
                [JsonProperty]
                public string value;

                /// <summary>
                /// Type Data
                /// </summary>
                [JsonProperty]
                public string data;

                /// <summary>
                /// Operator
                /// </summary>
                [JsonProperty(Name = "operator")]
                public FilterOperator filterOperator;

                /// <summary>
                /// Attributes
                /// </summary>
                [JsonProperty]
                public List<AddRequestAttribute> attributes;
            }

            /// <summary>
            /// Filter Set
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequestFilterSet
            {
                /// <summary>
                /// Filters
                /// </summary>
                [JsonProperty]
                public List<AddRequestFilter> filters = new List<AddRequestFilter>();
            }

            /// <summary>
            /// Attribute
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequestAttribute
            {
                /// <summary>
                /// Attribute Name
                /// </summary>
                [JsonProperty]
                public string name;

                /// <summary>
                /// Attribute Type
                /// </summary>
                [JsonProperty]
                public string type;

                /// <summary>
                /// Attribute Link
                /// </summary>
                [JsonProperty]
                public Guid? link;

                /// <summary>
                /// Attribute Data
                /// </summary>
                [JsonProperty]
                public Dictionary<string, object> data;

            }

            /// <summary>
            /// Add Request
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequest : RequestBase
            {
                /// <summary>
                /// Action Set Identifier (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public Guid actionSetId;

                /// <summary>
                /// Action Name (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public string name;

                /// <summary>
                /// Enabled
                /// </summary>
                [JsonProperty]
                public bool enabled = true;

                /// <summary>
                /// Ignore Error
                /// </summary>
                [JsonProperty]
                public bool ignoreError;

                /// <summary>
                /// Type Context
                /// </summary>
                [JsonProperty]
                public ActionContext context = ActionContext.User;

                /// <summary>
                /// Action Type (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public string type;

                /// <summary>
                /// Type Data (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public string data;

                /// <summary>
                /// Credential Identifier
                /// </summary>
                [JsonProperty]
                public Guid? credentialId;

                /// <summary>
                /// Filter Set Operator
                /// </summary>
                [JsonProperty]
                public FilterSetOperator filterSetOperator;

                /// <summary>
                /// Filter Sets
                /// </summary>
                [JsonProperty]
                public List<AddRequestFilterSet> filterSets;

                /// <summary>
                /// Attributes
                /// </summary>
                [JsonProperty]
                public List<AddRequestAttribute> attributes;
            }

            /// <summary>
            /// Add Response
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddResponse : ResponseBase
            {
                /// <summary>
                /// Action Identifier
                /// </summary>
                [JsonProperty]
                public Guid actionId;
            }

            /// <summary>
            /// Add a new Action to an Action Set
            /// </summary>
            /// <param name="context">Processing Context</param>
            /// <param name="request">Request Parameters</param>
            /// <returns>
            /// Identifier of new Action
            /// </returns>
            public static AddResponse Add(ApiContext context, AddRequest request)
            {
                return context.Process<AddResponse>("0CCF9B91-8F9E-4751-B5C3-28341DFA9A87", request);
            }
            #endregion

            #region Get
            /// <summary>
            /// Get Request
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetRequest : RequestBase
            {
                /// <summary>
                /// Action Identifier (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public Guid actionId;
            }

            /// <summary>
            /// Get Response Credential
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponseCredential
            {
                /// <summary>
                /// Credential Identifier
                /// </summary>
                [JsonProperty]
                public Guid credentialId;

                /// <summary>
                /// Friendly Name
                /// </summary>
                [JsonProperty]
                public string name;
            }

            /// <summary>
            /// Get Response Filter
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponseFilter
            {
                /// <summary>
                /// Filter Type
                /// </summary>
                [JsonProperty]
                public string type;

                /// <summary>
                /// Type Value
                /// </summary>
                [JsonProperty]
                public string value;

                /// <summary>
                /// Type Data
                /// </summary>
                [JsonProperty]
                public string data;

                /// <summary>
                /// Filter Operator
                /// </summary>
                [JsonProperty(Name = "operator")]
                public FilterOperator filterOperator;

                /// <summary>
                /// Attributes
                /// </summary>
                [JsonProperty]
                public List<GetResponseAttribute> attributes = new List<GetResponseAttribute>();
            }

            /// <summary>
            /// Get Response Filter Set
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponseFilterSet
            {
                /// <summary>
                /// Filters
                /// </summary>
                [JsonProperty]
                public List<GetResponseFilter> filters = new List<GetResponseFilter>();
            }

            /// <summary>
            /// Get Response Attribute
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponseAttribute
            {
                /// <summary>
                /// Attribute Name
                /// </summary>
                [JsonProperty]
                public string name;

                /// <summary>
                /// Attribute Type
                /// </summary>
                [JsonProperty]
                public string type;

                /// <summary>
                /// Attribute Link
                /// </summary>
                [JsonProperty]
                public Guid? link;

                /// <summary>
                /// Attribute Data
                /// </summary>
                [JsonProperty]
                public Dictionary<string, object> data;
                /// <summary>
                /// Entity Attribute Data
                /// </summary>
                [JsonProperty]
                public Dictionary<string, object> entity;
            }

            /// <summary>
            /// Get Response
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponse : ResponseBase
            {
                /// <summary>
                /// Action name
                /// </summary>
                [JsonProperty]
                public string name;

                /// <summary>
                /// Enabled
                /// </summary>
                [JsonProperty]
                public bool enabled;

                /// <summary>
                /// Ignore Error
                /// </summary>
                [JsonProperty]
                public bool ignoreError;

                /// <summary>
                /// Type Context
                /// </summary>
                [JsonProperty]
                public ActionContext context;

                /// <summary>
                /// Filter Set Operator
                /// </summary>
                [JsonProperty]
                public FilterSetOperator filterSetOperator;

                /// <summary>
                /// Credential
                /// </summary>
                [JsonProperty]
                public GetResponseCredential credential;

                /// <summary>
                /// Action Type
                /// </summary>
                [JsonProperty]
                public string type;

                /// <summary>
                /// Type Data
                /// </summary>
                [JsonProperty]
                public string data;

                /// <summary>
                /// Filter Sets
                /// </summary>
                [JsonProperty]
                public List<GetResponseFilterSet> filterSets = new List<GetResponseFilterSet>();

                /// <summary>
                /// Attributes
                /// </summary>
                [JsonProperty]
                public List<GetResponseAttribute> attributes = new List<GetResponseAttribute>();
            }

            /// <summary>
            /// Get an existing Action from an Action Set
            /// </summary>
            /// <param name="context">Processing Context</param>
            /// <param name="request">Request Parameters</param>
            /// <returns>
            /// Details of Action
            /// </returns>
            public static GetResponse Get(ApiContext context, GetRequest request)
            {
                return context.Process<GetResponse>("EF4317ED-8BE5-4C84-A565-F2EE5DBF3370", request);
            }
            #endregion

            #region List
            /// <summary>
            /// List Request
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListRequest : RequestBase
            {
                /// <summary>
                /// Action Set Identifier (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public Guid actionSetId;
            }

            /// <summary>
            /// List Response Entry
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                /// <summary>
                /// Action Identifier
                /// </summary>
                [JsonProperty]
                public Guid actionId;

                /// <summary>
                /// Position
                /// </summary>
                [JsonProperty]
                public int position;

                /// <summary>
                /// Action Name
                /// </summary>
                [JsonProperty]
                public string name;

                /// <summary>
                /// Enabled
                /// </summary>
                [JsonProperty]
                public bool enabled;

                /// <summary>
                /// Ignore Error
                /// </summary>
                [JsonProperty]
                public bool ignoreError;

                /// <summary>
                /// Action Type
                /// </summary>
                [JsonProperty]
                public string type;
            }

            /// <summary>
            /// List Response
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponse : ResponseBase
            {
                /// <summary>
                /// Set of Actions
                /// </summary>
                [JsonProperty]
                public List<ListResponseEntry> actions = new List<ListResponseEntry>();
            }

            /// <summary>
            /// Get a set of existing Action from an Action Set
            /// </summary>
            /// <param name="context">Processing Context</param>
            /// <param name="request">Request Parameters</param>
            /// <returns>
            /// Set of Action
            /// </returns>
            public static ListResponse List(ApiContext context, ListRequest request)
            {
                return context.Process<ListResponse>("ED5E154D-F2CC-48C7-A558-1FAFBE8BB4FA", request);
            }
            #endregion

            #region Modify
            /// <summary>
            /// Modify Request Filter
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequestFilter
            {
                /// <summary>
                /// Filter Type
                /// </summary>
                [JsonProperty]
                public string type;

                /// <summary>
                /// Type Value
                /// </summary>
                [JsonProperty]
                public string value;

                /// <summary>
                /// Type Data
                /// </summary>
                [JsonProperty]
                public string data;

                /// <summary>
                /// Operator
                /// </summary>
                [JsonProperty(Name = "operator")]
                public FilterOperator filterOperator;

                /// <summary>
                /// Attributes
                /// </summary>
                [JsonProperty]
                public List<ModifyRequestAttribute> attributes;
            }

            /// <summary>
            /// Filter Set
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequestFilterSet
            {
                /// <summary>
                /// Filters
                /// </summary>
                [JsonProperty]
                public List<ModifyRequestFilter> filters = new List<ModifyRequestFilter>();
            }
            
            /// <summary>
            /// Attribute
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequestAttribute
            {
                /// <summary>
                /// Attribute Name
                /// </summary>
                [JsonProperty]
                public string name;

                /// <summary>
                /// Attribute Type
                /// </summary>
                [JsonProperty]
                public string type;

                /// <summary>
                /// Attribute Link
                /// </summary>
                [JsonProperty]
                public Guid? link;

                /// <summary>
                /// Attribute Data
                /// </summary>
                [JsonProperty]
                public Dictionary<string, object> data;
            }
            
            /// <summary>
            /// Modify Request
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequest : RequestBase
            {
                /// <summary>
                /// Action Identifier (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public Guid actionId;

                /// <summary>
                /// Action Name
                /// </summary>
                [JsonProperty]
                public string name;

                /// <summary>
                /// Enabled
                /// </summary>
                [JsonProperty]
                public bool? enabled;

                /// <summary>
                /// Ignore Error
                /// </summary>
                [JsonProperty]
                public bool? ignoreError;

                /// <summary>
                /// Type Context
                /// </summary>
                [JsonProperty]
                public ActionContext? context;

                /// <summary>
                /// Filter Set Operator
                /// </summary>
                [JsonProperty]
                public FilterSetOperator? filterSetOperator;
                
                /// <summary>
                /// Filter Sets
                /// </summary>
                [JsonProperty]
                public List<ModifyRequestFilterSet> filterSets;
                
                /// <summary>
                /// Attributes
                /// </summary>
                [JsonProperty]
                public List<ModifyRequestAttribute> attributes;

                /// <summary>
                /// Action Type
                /// </summary>
                [JsonProperty]
                public string type;

                /// <summary>
                /// Type Data
                /// </summary>
                [JsonProperty]
                public string data;

                /// <summary>
                /// Credential Identifier
                /// </summary>
                [JsonProperty]
                public string credentialId;
            }

            /// <summary>
            /// Modify an existing Action
            /// </summary>
            /// <param name="context">Processing Context</param>
            /// <param name="request">Request Parameters</param>
            public static void Modify(ApiContext context, ModifyRequest request)
            {
                context.Process("F6B629F2-59E4-4CAE-80A3-639DEB519934", request);
            }
            #endregion

            #region Move
            /// <summary>
            /// Move Request
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class MoveRequest : RequestBase
            {
                /// <summary>
                /// Action Identifier (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public Guid actionId;

                /// <summary>
                /// Position (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public int position;
            }

            /// <summary>
            /// Move an existing Action
            /// </summary>
            /// <param name="context">Processing Context</param>
            /// <param name="request">Request Parameters</param>
            public static void Move(ApiContext context, MoveRequest request)
            {
                context.Process("E9F62A18-FC5D-441A-9DF3-E300348B29C8", request);
            }
            #endregion

            #region Remove
            /// <summary>
            /// Remove Request
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RemoveRequest : RequestBase
            {
                /// <summary>
                /// Action Identifier (Required)
                /// </summary>
                [JsonProperty(Required = true)]
                public Guid actionId;
            }

            /// <summary>
            /// Remove an existing Action
            /// </summary>
            /// <param name="context">Processing Context</param>
            /// <param name="request">Request Parameters</param>
            public static void Remove(ApiContext context, RemoveRequest request)
            {
                context.Process("29F92FAF-F6A9-4681-99FF-DC5CA66A59D2", request);
            }
            #endregion
        }

        #region Add
        /// <summary>
        /// Add Action Set Request
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddRequest : RequestBase
        {
            /// <summary>
            /// Entity Identifier (Required)
            /// Either Computer or Group identifier
            /// </summary>
            [JsonProperty(Required = true)]
            public Guid entityId;

            /// <summary>
            /// ActionSet Type (Required)
            /// </summary>
            [JsonProperty(Required = true)]
            public ActionSetType type;

            /// <summary>
            /// Ignore Error
            /// </summary>
            [JsonProperty]
            public bool ignoreError;

            /// <summary>
            /// Frequency
            /// </summary>
            [JsonProperty]
            public ActionSetFrequency frequency;

            /// <summary>
            /// Single Action
            /// </summary>
            [JsonProperty]
            public bool singleAction;
        }

        /// <summary>
        /// Add Action Set Response
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            /// <summary>
            /// Action Set Identifier
            /// </summary>
            [JsonProperty]
            public Guid actionSetId;
        }

        /// <summary>
        /// Add a new Action Set
        /// </summary>
        /// <param name="context">Processing Context</param>
        /// <param name="request">Request Parameters</param>
        /// <returns>
        /// Identifier of new Action Set
        /// </returns>
        public static AddResponse Add(ApiContext context, AddRequest request)
        {
            return context.Process<AddResponse>("008DA9BD-DFC3-4129-9987-B8E2CEA47CFF", request);
        }
        #endregion

        #region Get
        /// <summary>
        /// Get Action Set Request
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
            /// <summary>
            /// Action Set Identifier (Required)
            /// </summary>
            [JsonProperty(Required = true)]
            public Guid actionSetId;
        }

        /// <summary>
        /// Get Action Set Response
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetResponse : ResponseBase
        {
            /// <summary>
            /// Type
            /// </summary>
            [JsonProperty]
            public ActionSetType type;

            /// <summary>
            /// Ignore Error
            /// </summary>
            [JsonProperty]
            public bool ignoreError;

            /// <summary>
            /// Frequency
            /// </summary>
            [JsonProperty]
            public ActionSetFrequency frequency;

            /// <summary>
            /// Single Action
            /// </summary>
            [JsonProperty]
            public bool singleAction;
        }

        /// <summary>
        /// Get an existing Action Set
        /// </summary>
        /// <param name="context">Processing Context</param>
        /// <param name="request">Request Parameters</param>
        /// <returns>
        /// Details of Action Set
        /// </returns>
        public static GetResponse Get(ApiContext context, GetRequest request)
        {
            return context.Process<GetResponse>("CA0F27BB-6715-49CA-89CE-08442ACD95AD", request);
        }
        #endregion

        #region List
        /// <summary>
        /// List Action Set Request
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListRequest : RequestBase
        {
            /// <summary>
            /// Entity Identifier (Required)
            /// </summary>
            [JsonProperty(Required = true)]
            public Guid entityId;
        }

        /// <summary>
        /// List Action Set Response Entry
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponseEntry
        {
            /// <summary>
            /// Action Set Identifier
            /// </summary>
            [JsonProperty]
            public Guid actionSetId;

            /// <summary>
            /// Type
            /// </summary>
            [JsonProperty]
            public ActionSetType type;

            /// <summary>
            /// Ignore Error
            /// </summary>
            [JsonProperty]
            public bool ignoreError;

            /// <summary>
            /// Frequency
            /// </summary>
            [JsonProperty]
            public ActionSetFrequency frequency;

            /// <summary>
            /// Single Action
            /// </summary>
            [JsonProperty]
            public bool singleAction;
        }

        /// <summary>
        /// List Action Set Response
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponse : ResponseBase
        {
            /// <summary>
            /// Entries
            /// </summary>
            [JsonProperty]
            public List<ListResponseEntry> actionSets = new List<ListResponseEntry>();
        }

        /// <summary>
        /// Return all Action Sets applied to an Entity
        /// </summary>
        /// <param name="context">Processing Context</param>
        /// <param name="request">Request Parameters</param>
        /// <returns>
        /// Set of Action Sets
        /// </returns>
        public static ListResponse List(ApiContext context, ListRequest request)
        {
            return context.Process<ListResponse>("EDA7CB35-7B09-4E14-A964-92A6DE594CB2", request);
        }
        #endregion

        #region Modify
        /// <summary>
        /// Modify Action Set Request
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ModifyRequest : RequestBase
        {
            /// <summary>
            /// Action Set Identifier (Required)
            /// </summary>
            [JsonProperty(Required = true)]
            public Guid actionSetId;

            /// <summary>
            /// Ignore Error
            /// </summary>
            [JsonProperty]
            public bool? ignoreError;

            /// <summary>
            /// Frequency
            /// </summary>
            [JsonProperty]
            public ActionSetFrequency? frequency;

            /// <summary>
            /// Single Action
            /// </summary>
            [JsonProperty]
            public bool? singleAction;
        }

        /// <summary>
        /// Modify an existing Action Set
        /// </summary>
        /// <param name="context">Processing Context</param>
        /// <param name="request">Request Parameters</param>
        public static void Modify(ApiContext context, ModifyRequest request)
        {
            context.Process("DF45E876-718D-4CB8-A4F5-F52447EF2227", request);
        }
        #endregion

        #region Remove
        /// <summary>
        /// Remove Action Set Request
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            /// <summary>
            /// Action Set Identifier (Required)
            /// </summary>
            [JsonProperty(Required = true)]
            public Guid actionSetId;
        }

        /// <summary>
        /// Remove an existing Action Set
        /// </summary>
        /// <param name="context">Processing Context</param>
        /// <param name="request">Request Parameters</param>
        public static void Remove(ApiContext context, RemoveRequest request)
        {
            context.Process("37BBBCE0-C2CE-48E9-92DB-94C0ECFF36C4", request);
        }
        #endregion
    }
}
