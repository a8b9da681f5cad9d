/*
 * Wraps the task API as static calls that each pass a method constant and a request to
 * ApiContext.Request, covering tasks themselves and, through the nested Entry class, the task
 * entries. Start returns a taskEntryId, and the Entry calls take such entry ids or a taskId, which
 * is how the two groups connect. Modify and Remove use the untyped Request overload and return
 * nothing. The nested classes are the opt-in JSON shapes for each call's request and response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galdezo.Json;

using Galdezo.API.Common;
using Galdezo.Inventory;
using Galdezo.Logger;



    namespace Galdezo.API.Server
{
    /// <summary>
    /// Inside Galdezo.API.Server the name Task means this class, not System.Threading.Tasks.Task,
    /// because types of the enclosing namespace win over using directives; code here that needs the
    /// threading type must qualify it.
    /// </summary>
    public static class Task
    {
        #region Methods

        /// <summary>
        /// The taskId in AddResponse is the id that Get, Modify, Remove, Start and Entry.List take.
        /// </summary>
        public static AddResponse Add(ApiContext context, AddRequest request )
        {
            return context.Request<AddRequest, AddResponse>( ApiMethods.TASK_ADD, request );
        }

        public static GetResponse Get(ApiContext context, GetRequest request )
        {
            return context.Request<GetRequest, GetResponse>( ApiMethods.TASK_GET, request );
        }

        public static ListResponse List(ApiContext context, ListRequest request )
        {
            return context.Request<ListRequest, ListResponse>( ApiMethods.TASK_LIST, request );
        }

        public static void Modify(ApiContext context, ModifyRequest request )
        {
            context.Request( ApiMethods.TASK_MODIFY, request );
        }

        public static void Remove(ApiContext context, RemoveRequest request )
        {
            context.Request( ApiMethods.TASK_REMOVE, request );
        }
        
        /// <summary>
        /// The returned taskEntryId names one entry, which Entry.Get, Entry.Progress and
        /// Entry.Cancel accept.
        /// </summary>
        public static StartResponse Start(ApiContext context, StartRequest request )
        {
            return context.Request<StartRequest, StartResponse>( ApiMethods.TASK_START, request );
        }


        #endregion

        #region Subclasses

        //TASK_ADD
        [JsonObject( MemberSerialization.OptIn )]
        public class AddRequestSchedule
        {
            /// <summary>
            /// hour, minute and day are nullable so a schedule can leave parts out; this code does
            /// not check them against type.
            /// </summary>
            [JsonProperty]
            public ScheduleType type;

            [JsonProperty]
            public int? hour;

            [JsonProperty]
            public int? minute;
            
            [JsonProperty]
            public int? day;
        }

        [JsonObject( MemberSerialization.OptIn )]
        public class AddRequest : RequestBase
        {
            [JsonProperty(Required=true)]
            public string name;

            [JsonProperty]
            public string description;
            
            [JsonProperty]
            public bool system;
            
            /// <summary>
            /// Defaults to true, so a task is added enabled unless the caller clears it; system and
            /// email default to false.
            /// </summary>
            [JsonProperty]
            public bool enabled = true;
            
            /// <summary>
            /// Required like name; both are plain strings with no format checked here.
            /// </summary>
            [JsonProperty(Required=true)]
            public string type;
            
            [JsonProperty]
            public string data;

            [JsonProperty]
            public bool email;

            [JsonProperty]
            public string emailRecipients;

            /// <summary>
            /// Left null unless the caller supplies an array; no empty array is created, unlike the
            /// lists in the response classes.
            /// </summary>
            [JsonProperty]
            public AddRequestSchedule[] schedules;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            [JsonProperty]
            public Guid taskId;
        }

        //TASK_GET

        [JsonObject( MemberSerialization.OptIn )]
        public class GetRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid taskId;
        }

        [JsonObject( MemberSerialization.OptIn )]
        public class GetResponse : ResponseBase
        {
            [JsonProperty]
            public string name;

            [JsonProperty]
            public string description;

            [JsonProperty]
            public bool enabled;

            [JsonProperty]
            public bool system;

            /// <summary>
            /// Nullable, so a task may report no zone.
            /// </summary>
            [JsonProperty]
            public Guid? zoneId;
            
            [JsonProperty]
            public string type;
            
            [JsonProperty]
            public string data;

            [JsonProperty]
            public bool email;

            [JsonProperty]
            public string emailRecipients;
            
            /// <summary>
            /// Both run times are nullable and may be absent from a response.
            /// </summary>
            [JsonProperty]
            public DateTime? lastRun;

            [JsonProperty]
            public DateTime? nextRun;

            /// <summary>
            /// Starts empty, so the field is not null on a new response.
            /// </summary>
            [JsonProperty]
            public List<GetResponseSchedule> schedules = new List<GetResponseSchedule>();
        }

        [JsonObject( MemberSerialization.OptIn )]
        public class GetResponseSchedule
        {
            [JsonProperty]
            public ScheduleType type;

            [JsonProperty]
            public int? hour;

            [JsonProperty]
            public int? minute;
            
            [JsonProperty]
            public int? day;                                                 
        }

        //TASK_LIST
        [JsonObject( MemberSerialization.OptIn )]
        public class ListRequest : List.Request
        {
        }

        /// <summary>
        /// Summary row per task: it adds taskId, progress and state but omits the data, email
        /// settings and schedules that GetResponse carries.
        /// </summary>
        [JsonObject( MemberSerialization.OptIn )]
        public class ListResponseEntry
        {
            [JsonProperty]
            public Guid taskId;

            [JsonProperty]
            public bool system;

            [JsonProperty]
            public Guid? zoneId;

            [JsonProperty]
            public string name;
            
            [JsonProperty]
            public string description;

            [JsonProperty]
            public bool enabled;

            [JsonProperty]
            public string type;

            [JsonProperty]
            public DateTime? lastRun;

            [JsonProperty]
            public DateTime? nextRun;

            /// <summary>
            /// progress and state are nullable here, unlike in the Entry classes, so a task row can
            /// carry neither; a byte holds 0 to 255.
            /// </summary>
            [JsonProperty]
            public byte? progress;

            [JsonProperty]
            public TaskEntryState? state;
        }

        [JsonObject( MemberSerialization.OptIn )]
        public class ListResponse : ResponseBase
        {
            /// <summary>
            /// Filled independently of tasks; this code does not tie it to tasks.Count.
            /// </summary>
            [JsonProperty]
            public int count;

            [JsonProperty]
            public List<ListResponseEntry> tasks = new List<ListResponseEntry>();
        }
        
        //TASK_MODIFY
        [JsonObject( MemberSerialization.OptIn )]
        public class ModifyRequestSchedule
        {
            [JsonProperty]
            public ScheduleType type;

            [JsonProperty]
            public int? hour;

            [JsonProperty]
            public int? minute;
            
            [JsonProperty]
            public int? day;    
        }

        /// <summary>
        /// Only taskId is required; enabled and email are bool? rather than the bool of AddRequest,
        /// so a modify request can carry no value for them, and the strings and the schedules array
        /// can likewise be null.
        /// </summary>
        [JsonObject( MemberSerialization.OptIn )]
        public class ModifyRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid taskId;

            [JsonProperty]
            public string name;
            
            [JsonProperty]
            public string description;

            [JsonProperty]
            public bool? enabled;
            
            [JsonProperty]
            public string type;
            
            [JsonProperty]
            public string data;

            [JsonProperty]
            public bool? email;

            [JsonProperty]
            public string emailRecipients;

            /// <summary>
            /// ModifyRequestSchedule has the same fields as AddRequestSchedule but is a separate
            /// type, so an array of one cannot be assigned to a field of the other.
            /// </summary>
            [JsonProperty]
            public ModifyRequestSchedule[] schedules;
        }


        //TASK_REMOVE
        [JsonObject( MemberSerialization.OptIn )]
        public class RemoveRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid taskId;
        }
        
        //TASK_START
        [JsonObject( MemberSerialization.OptIn )]
        public class StartRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid taskId;
        }

        [JsonObject( MemberSerialization.OptIn )]
        public class StartResponse : ResponseBase
        {
            [JsonProperty]
            public Guid taskEntryId;
        }

        #endregion

        #region Subclasses

        /// <summary>
        /// Groups the calls on task entries; inside it GetRequest, GetResponse, ListRequest,
        /// ListResponse and ListResponseEntry name its own nested classes and hide Task's classes
        /// of the same names, so Entry.Get takes Entry.GetRequest.
        /// </summary>
        public static class Entry
        {
            #region Methods

            public static CancelResponse Cancel(ApiContext context, CancelRequest request )
            {
                return context.Request<CancelRequest, CancelResponse>( ApiMethods.TASK_ENTRY_CANCEL, request );
            }

            public static GetResponse Get(ApiContext context, GetRequest request )
            {
                return context.Request<GetRequest, GetResponse>( ApiMethods.TASK_ENTRY_GET, request );
            }

            public static ListResponse List(ApiContext context, ListRequest request )
            {
                return context.Request<ListRequest, ListResponse>( ApiMethods.TASK_ENTRY_LIST, request );
            }
            
            public static ProgressResponse Progress(ApiContext context, ProgressRequest request )
            {
                return context.Request<ProgressRequest, ProgressResponse>( ApiMethods.TASK_ENTRY_PROGRESS, request );
            }

            #endregion
            
            #region Subclasses

            //TASK_ENTRY_CANCEL
            [JsonObject( MemberSerialization.OptIn )]
            public class CancelRequest : RequestBase
            {
                /// <summary>
                /// Offers both a single taskEntryId and a taskEntries array; either may be null,
                /// and this code sets neither by default.
                /// </summary>
                [JsonProperty]
                public Guid? taskEntryId;

                [JsonProperty]
                public Guid[] taskEntries;
            }

            [JsonObject( MemberSerialization.OptIn )]
            public class CancelResponseEntry
            {
                [JsonProperty]
			    public Guid taskEntryId;
                
                /// <summary>
                /// Fault is held per entry, so one cancel call can report a separate outcome for
                /// each entry id.
                /// </summary>
                [JsonProperty]
			    public ResponseFault fault;
            }
            
            [JsonObject( MemberSerialization.OptIn )]
            public class CancelResponse : ResponseBase
            {
                /// <summary>
                /// Not initialised, unlike the other response lists, so it stays null unless the
                /// response fills it; check before iterating.
                /// </summary>
                [JsonProperty]
                public List<CancelResponseEntry> taskEntries;
            }

            //TASK_ENTRY_GET
            [JsonObject( MemberSerialization.OptIn )]
            public class GetRequest : RequestBase
            {
                [JsonProperty( Required=true )]
                public Guid taskEntryId;
            }

            [JsonObject( MemberSerialization.OptIn )]
            public class GetResponse : ResponseBase
            {
                [JsonProperty]
                public JsonIdentityBase identity;

                [JsonProperty]
                public string type;

                [JsonProperty]
                public string name;

                [JsonProperty]
                public string data;

                /// <summary>
                /// Non-nullable byte from 0 to 255, unlike the nullable progress of
                /// Task.ListResponseEntry.
                /// </summary>
                [JsonProperty]
                public byte progress;

                [JsonProperty]
                public Guid? owner;

                [JsonProperty]
                public TaskEntryState state;

                [JsonProperty]
                public string result;

                [JsonProperty]
                public bool cancellable;

                /// <summary>
                /// queueTime is always a DateTime value, while startTime and completeTime are
                /// nullable and may be absent.
                /// </summary>
                [JsonProperty]
                public DateTime queueTime;

                [JsonProperty]
                public DateTime? startTime;

                [JsonProperty]
                public DateTime? completeTime;

                /// <summary>
                /// Nullable, so an entry can come back without a taskId.
                /// </summary>
                [JsonProperty]
                public Guid? taskId;
            }

            //TASK_ENTRY_LIST
            [JsonObject( MemberSerialization.OptIn )]
            public class ListRequest : RequestBase
            {
                /// <summary>
                /// The required taskId selects whose entries are listed; unlike Task.ListRequest
                /// this class derives from RequestBase, not List.Request.
                /// </summary>
                [JsonProperty( Required=true )]
                public Guid taskId;
            }

            [JsonObject( MemberSerialization.OptIn )]
            public class ListResponseEntry
            {
                [JsonProperty]
                public Guid taskId;

                [JsonProperty]
                public JsonIdentityBase identity;
                
                [JsonProperty]
                public string type;

                [JsonProperty]
                public string name;

                [JsonProperty]
                public byte progress;

                [JsonProperty]
                public Guid? owner;

                [JsonProperty]
                public TaskEntryState state;

                [JsonProperty]
                public string result;

                [JsonProperty]
                public bool cancellable;

                [JsonProperty]
                public DateTime queueTime;

                [JsonProperty]
                public DateTime? startTime;

                [JsonProperty]
                public DateTime? completeTime;
            }

            [JsonObject( MemberSerialization.OptIn )]
            public class ListResponse : ResponseBase
            {
                [JsonProperty]
                public List<ListResponseEntry> taskEntries = new List<ListResponseEntry>();
            }

            //TASK_ENTRY_PROGRESS
            [JsonObject( MemberSerialization.OptIn )]
            public class ProgressRequest : RequestBase
            {
                /// <summary>
                /// Array of entry ids; each ProgressResponseEntry carries its own taskEntryId so
                /// results can be matched back to these ids.
                /// </summary>
                [JsonProperty]
                public Guid[] taskEntries;
            }

            [JsonObject( MemberSerialization.OptIn )]
            public class ProgressResponseEntry
            {
                [JsonProperty]
                public Guid taskEntryId;
                
                [JsonProperty]
                public byte progress;
                
                [JsonProperty]
                public string result;

                [JsonProperty]
                public TaskEntryState state;
            }

            [JsonObject( MemberSerialization.OptIn )]
            public class ProgressResponse : ResponseBase
            {
                /// <summary>
                /// Starts empty, so the field is not null on a new response.
                /// </summary>
                [JsonProperty]
                public List<ProgressResponseEntry> taskEntries = new List<ProgressResponseEntry>();
            }

            #endregion
        }

        #endregion
    }
}
