/*
 * Runs one background job stored as a task record and exposes that record's fields as REST
 * properties. A task is committed while New, in the Suspended or Queued state and with an optional
 * target. app_start then runs app_run on a long-running thread. app_run checks the zone's license,
 * calls the overridable Execute, marks the task Completed or failed, and may send an email
 * notification. Update, Completed, fail and Suspend write the in-memory record and the database
 * together, and each of them acts only while the task is InProgress. Resume acts only on a
 * Suspended task.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Server.Config;

using Dal = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Most getters read straight from the wrapped data record, so they show the last values
    /// written into that object and do not re-read the database.
    /// </summary>
    public class Task : Entity<Guid, Dal.Task>, IEntity
    {
        /// <summary>
        /// The authorization overrides are sealed so that subclasses inherit the base settings
        /// unchanged.
        /// </summary>
        protected internal sealed override AuthorizationType Authorization
        {
            get { return base.Authorization; }
        }
        protected internal sealed override EffectiveDepth AuthorizationDepth
        {
            get { return base.AuthorizationDepth; }
        }

        /// <summary>
        /// Backed by _target rather than data.Target. The getter resolves the stored Guid as a
        /// Task, and the same Guid is handed to Dal.Tasks.Add in InternalCommit.
        /// </summary>
        internal Task TargetTask
        {
            get
            {
                if (!_target.HasValue)
                    return null;

                return Tasks.FetchTask(EnvironmentContext.Current, _target.Value, CacheBehavior.Default, CacheAccess.Default);
            }
            set
            {
                // A target may be set only before the first commit; any ObjectState other than New
                // throws.
                if (data.ObjectState != DataObjectState.New)
                    throw new Exception(Strings.ErrorCannotChangeParent);

                _target = value == null ? (Guid?)null : value.ID;
            }
        }
        [RestProperty()]
        public sealed override Guid ID
        {
            get { return base.ID; }
        }
        [RestProperty(Required = true, Searchable = true)]
        public string Name
        {
            get { return data.Name; }
            set
            {
                data.Name = value;
            }
        }
        [RestProperty()]
        public string Type
        {
            get { return data.Type; }
        }
        [RestProperty()]
        public IdentityRef CreatedBy
        {
            // Resolved under the System context whatever the caller's context, so the creator
            // shows even when the caller could not look it up.
            get { return IdentityRef.Get(EnvironmentContext.System, data.CreatedBy, IdentityRefType.Full, CacheBehavior.Default); }
        }
        [RestProperty()]
        public DateTime CreatedAt
        {
            get { return data.CreatedAt; }
        }
        [RestProperty(Searchable = true)]
        public EntityRef StartedBy
        {
            // Null when the record has no starter; otherwise looked up as a user under the
            // caller's elevated context.
            get { return data.StartedBy == null ? null : EntityRef.Get(EnvironmentContext.Current.Elevated, EntityType.User, data.StartedBy.Value, EntityRefType.Name, CacheBehavior.Default); }
        }
        [RestProperty()]
        public DateTime? StartedAt
        {
            get { return data.StartedAt; }
        }
        [RestProperty()]
        public DateTime? CompletedAt
        {
            get { return data.CompletedAt; }
        }
        [RestProperty()]
        public DateTime? ContinueAt
        {
            get { return data.ContinueAt; }
        }
        [RestProperty()]
        public int Progress
        {
            get { return data.Progress; }
        }
        [RestProperty()]
        public TaskState State
        {
            get { return (TaskState)data.State; }
            // The state can only be chosen at creation; every later state change goes through
            // Update, Completed, fail, Suspend or Resume.
            internal set
            {
                switch (data.ObjectState)
                {
                    case DataObjectState.New:
                        // A new task must start Suspended or Queued. For example, setting
                        // InProgress on a New record throws ErrorCreateTaskKnownState.
                        switch (value)
                        {
                            case TaskState.Suspended:
                            case TaskState.Queued:
                                data.State = (byte)value;
                                break;
                            default:
                                throw new Exception(Strings.ErrorCreateTaskKnownState);
                        }
                        break;
                    // Any assignment to a record that already exists throws, even if the value
                    // equals the current state.
                    default:
                        throw new Exception(Strings.ErrorChangeTaskNotExistingEntity);
                }
            }
        }
        [RestProperty()]
        public EntityRef Source
        {
            get { return EntityRef.Get(EnvironmentContext.Current.Elevated, EntityType.Server, data.Source, EntityRefType.Name, CacheBehavior.Default); }
        }
        [RestProperty(Searchable = true)]
        public EntityRef Target
        {
            get { return data.Target == null ? null : EntityRef.Get(EnvironmentContext.Current.Elevated, EntityType.Server, data.Target.Value, EntityRefType.Name, CacheBehavior.Default); }
        }
        [RestProperty()]
        public EntityRef ParentRef
        {
            // Uses the nearest Zone found by Find, and falls back to the system database when no
            // zone encloses the task.
            get { return EntityRef.Get((Entity<Guid>)Find<Zone>() ?? Database.System, EntityRefType.Full); }
        }
        internal Guid? TargetID
        {
            get { return data.Target; }
        }
        internal Guid? StartedByID
        {
            get { return data.StartedBy; }
        }
        [RestProperty()]
        public ScheduledTask ScheduledTask
        {
            // Treats data.Parent as a scheduled task id. app_run takes a null result to mean the
            // task was not started by a scheduled task.
            get { return Entities.Get<ScheduledTask>(data.Parent, CacheBehavior.Default, CacheAccess.Default); }
        }
        [RestProperty()]
        public Task Dependent
        {
            get
            {
                if (data.Dependent == null)
                    return null;
                return Entities.Get<Task>(data.Dependent.Value, CacheBehavior.Default, CacheAccess.Default);
            }
        }
        [RestProperty()]
        public Dictionary<string, object> Settings
        {
            get
            {
                try
                {
                    // Returns null both when parsing throws and when the JSON is not an object,
                    // because the as-cast fails for arrays or plain values.
                    return JsonSerializer.FromString(data.Settings) as Dictionary<string, object>;
                }
                catch
                {
                    return null;
                }
            }
        }        
        [RestProperty()]
        public Dictionary<string, object> Result
        {
            get
            {
                try
                {
                    // Same rules as Settings. A result stored by serializeResult from a list or
                    // array therefore reads back as null here.
                    return JsonSerializer.FromString(data.Result) as Dictionary<string, object>;
                }
                catch
                {
                    return null;
                }
            }
        }
        public override IEntity Parent
        {
            // The null-conditional means a missing current context is passed on as null instead of
            // throwing here.
            get { return Entities.Get(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.ReadWrite); }
        }
        internal Guid app_parent
        {
            get { return data.Parent; }
        }
        internal bool app_isCompleted
        {
            // While a thread task started by app_start exists, its completion is reported;
            // otherwise the stored CompletedAt decides.
            get { return _task == null ? data.CompletedAt.HasValue : _task.IsCompleted; }
        }

        /// <summary>
        /// Assigned only by app_start.
        /// </summary>
        private global::System.Threading.Tasks.Task _task;
        /// <summary>
        /// When true, Completed leaves the task InProgress, so a subclass can keep it open after
        /// Execute returns.
        /// </summary>
        protected bool leaveOpen;
        /// <summary>
        /// Pending target kept outside the data record until InternalCommit passes it to
        /// Dal.Tasks.Add.
        /// </summary>
        private Guid? _target;
        protected static bool Maintenance
        {
            get
            {
                return false;
            }
        }

        protected internal Task(Dal.Task data)
            : base(data)
        {
        }

        protected internal sealed override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // The Write action is refused for every caller; all other actions go to the base
            // check.
            if (action.Equals("Write"))
            {
                return false;
            }
            return base.IsAuthorized(environment, action);
        }

        protected sealed override void InternalDelete(EnvironmentContext context)
        {
            // The Delete permission is checked before any database call.
            if (!Authorized(context, AccessType.Delete))
                throw new RestAccessDeniedException();

            try
            {
                Dal.Tasks.Remove(data.ID);
            }
            catch (DalException e)
            {
                // A task that is still referenced surfaces as a REST error naming the task. Any
                // other DalException is rethrown unchanged.
                if (e is DalReferencedException)
                    throw new RestResourceReferencedException(Name);
                throw;
            }
        }

        /// <summary>
        /// Runs with the cache bypassed and under the System environment. The order of steps is the
        /// license check, then Execute, then Completed or fail, then the notification.
        /// </summary>
        internal void app_run()
        {
            using (new CacheScope(CacheBehavior.Bypass, CacheAccess.ReadWrite, QueryOptions.None))
            {
                using (new EnvironmentScope(EnvironmentContext.System))
                {
                    Zone zone;

                    var schedtask = ScheduledTask;
                    if (schedtask != null)
                    {
                        //if scheduled_task is system scheduled task, get primary zone, else, get scheduled_tasks parent to get zone
                        if (schedtask.ParentID.Equals(Database.System.ID))
                        {
                            zone = Zones.Primary(CacheBehavior.Default, CacheAccess.ReadWrite);
                        }
                        else
                        {
                            zone = schedtask.Parent as Zone;
                        }
                        // When no zone is found, for example when the scheduled task's parent is
                        // not a Zone, the license check is skipped and the task runs.
                        if (zone != null)
                        {
                            // Both conditions must hold: a disabled zone fails even with an Active
                            // license, and an enabled zone passes with Active or OverUsage.
                            bool isValid = (zone.Enabled && (zone.License.State == GaldezoLicenseState.Active || zone.License.State == GaldezoLicenseState.OverUsage));
                            if (!isValid)
                            {
                                // Returning here skips both Execute and the notification. fail
                                // records the error only if the task is already InProgress.
                                fail(new Exception("License_DisallowExecutionBecauseInvalidLicense"));
                                return;
                            }
                        }
                    }
                    else
                    {
                        zone = null;
                    }

                    try
                    {
                        // Completed acts only while the task is still InProgress. If Execute
                        // already called Completed(result), Suspend or fail, this call does
                        // nothing. If Execute returns normally without doing so, the call stores
                        // Success with a null result, replacing any result set through Update.
                        Execute();
                        Completed();
                    }
                    catch (Exception e)
                    {
                        // An exception from Execute or Completed is recorded as a failed result
                        // instead of escaping the thread.
                        fail(e);
                    }

                    // if we are being executed by a scheduled task, notify
                    if (schedtask != null)
                    {
                        try
                        {
                            // Every early return below only skips the email. Errors are logged, so
                            // a notification problem never changes the task's stored state.
                            var notificationsettings = schedtask.Notifications?.Email;

                            if (notificationsettings == null || !notificationsettings.Enabled || notificationsettings.Recipients == null || notificationsettings.Recipients.Length == 0)
                                return;

                            if (zone == null)
                                return;

                            var result = Result;

                            // Unless Always is set, a successful run with a null or empty result
                            // sends nothing, while Failed or Suspended outcomes still notify. For
                            // example, Success with an empty result dictionary returns here.
                            if (!notificationsettings.Always && (State == TaskState.Success && (result == null || result.Count == 0)))
                                return;

                            // A success with a non-empty result first tries a template specific to
                            // the task type; a type of "Backup", for instance, looks up
                            // "notify_backup". Every other case, and a missing specific template,
                            // falls back to the "task" template.
                            var template = (State == TaskState.Success && result != null && result.Count > 0) ? zone.MailTemplates.GetReadyTemplate(EnvironmentContext.System, "notify_" + Type.ToLower(), "$all", CacheBehavior.Bypass) : null;
                            if (template == null)
                                template = zone.MailTemplates.GetReadyTemplate(EnvironmentContext.System, "task", "$all", CacheBehavior.Bypass);

                            if (template == null)
                                return;

                            // This is the model handed to the mail template. Times are converted
                            // to local time, a missing creator shows as "N/A", and the start and
                            // completion fields are null when absent.
                            var p = new Dictionary<string, object>{             
                                { "task", new Dictionary<string, object>{
                                        { "created_at", CreatedAt.ToLocalTime().ToString() },
                                        { "created_by", CreatedBy?.DisplayName ?? "N/A" },
                                        { "started_at", StartedAt?.ToLocalTime().ToString() },
                                        { "started_by", StartedBy?.Name },
                                        { "completed_at", CompletedAt?.ToLocalTime().ToString() },
                                        { "settings", Settings },
                                        { "type", Type },
                                        { "name", Name },
                                        { "state", State },
                                        { "result", result }
                                    }
                                },
                                { "server", new Dictionary<string, object>{
                                        { "url", zone.VirtualHost } }                               
                                }
                            };

                            zone.MailServers.Send(template, p, notificationsettings.Recipients, null);
                        }
                        catch (Exception e)
                        {
                            LogManager.Write(LogLevel.Error, e.ToString());
                        }

                    }
                }
            }
        }

        /// <summary>
        /// The default does nothing, so a task without an override goes straight to Success when
        /// app_run calls Completed.
        /// </summary>
        protected virtual void Execute()
        {
        }

        internal void app_start()
        {
            // LongRunning asks the scheduler for a dedicated thread. The reference is kept so that
            // app_isCompleted can follow the run, and calling app_start again replaces it.
            _task = new global::System.Threading.Tasks.Task(run, TaskCreationOptions.LongRunning);
            _task.Start();
        }

        protected void Update(int progress)
        {
            this.Update(progress, null);
        }

        protected void Update(int progress, object result)
        {
            // Progress reports are ignored unless the task is InProgress.
            if (State != TaskState.InProgress)
                return;

            var resultStr = serializeResult(result);

            // Skips the database write when neither the progress nor the serialized result has
            // changed. String comparison is by value, so re-sending an equal result costs nothing.
            if (data.Progress == (byte)progress && (resultStr == data.Result || string.Equals(resultStr, data.Result)))
                return;

            // The cast to byte wraps in the default unchecked context; for example 300 is stored
            // as 44. This method passes null as the state argument, while Completed and fail pass
            // a state.
            data.Progress = (byte)progress;
            data.Result = resultStr;

            Dal.Tasks.Update(
                data.ID,
                (byte)progress,
                data.Result,
                null);
        }

        /// <summary>
        /// Primitives and strings are wrapped in an object with a single "value" key, so Update(50,
        /// 7) stores that object and Result reads it back as a dictionary. Other objects are
        /// serialized as they are; decimal is not primitive and so is not wrapped.
        /// </summary>
        private string serializeResult(object result)
        {
            if (result == null)
                return null;

            if (result.GetType().IsPrimitive || result.GetType() == typeof(string))
                return JsonSerializer.ToString(new Dictionary<string, object>
                {
                    { "value", result }
                }, System.Contract);

            return JsonSerializer.ToString(result, System.Contract);
        }

        protected void Completed()
        {
            this.Completed(null);
        }

        protected void Completed(object result)
        {
            // Only an InProgress task can complete; calls in any other state are silently ignored.
            var state = State;
            switch (state)
            {
                case TaskState.InProgress:
                    break;
                default:
                    return;
            }

            if (leaveOpen)
                return;

            // Completing always forces progress to 100 and stamps the completion time in UTC.
            // Calling it with a null result clears any earlier result.
            data.Progress = 100;
            data.State = (byte)TaskState.Success;
            data.CompletedAt = DateTime.UtcNow;
            data.Result = serializeResult(result);

            Dal.Tasks.Update(
                data.ID,
                100,
                data.Result,
                (byte)TaskState.Success);
        }

        void fail(Exception exception)
        {
            string code = null;
            string message = null;
            string target = null;
            // A RestException supplies its own code, message and target. Any other exception
            // becomes "system_failure" with its message and no target.
            if (exception is RestException)
            {
                var restexception = (RestException)exception;
                code = restexception.Code;
                message = restexception.Message;
                target = restexception.Target;
            }
            else
            {
                code = "system_failure";
                message = exception.Message;
            }

            var e = new Dictionary<string, object>
                {
                    { "code", code},
                    { "message", message }
                };
            // The target key is added only when one exists, so plain exceptions produce an error
            // with just code and message.
            if (target != null)
                e["target"] = target;

            fail(new Dictionary<string, object>{ { "error", e } });
        }

        /// <summary>
        /// Marks the task Failed but keeps the progress reached so far; a task that is not
        /// InProgress is left untouched.
        /// </summary>
        void fail(object result)
        {
            if (State != TaskState.InProgress)
                return;

            data.Result = serializeResult(result);
            data.State = (byte)TaskState.Failed;
            data.CompletedAt = DateTime.UtcNow;


            Dal.Tasks.Update(
                data.ID,
                data.Progress,
                data.Result,
                (byte)TaskState.Failed);
        }

        /// <summary>
        /// Returns false without writing anything unless the task is InProgress; otherwise it
        /// returns what the database suspend call reports. keepSameServer pins the task to this
        /// server through data.Target, and leaving it false clears any earlier pin.
        /// </summary>
        protected bool Suspend(object result, DateTime? continueAt = null, bool keepSameServer = false)
        {
            switch (State)
            {
                case TaskState.InProgress:
                    break;
                default:
                    return false;
            }

            data.State = (byte)TaskState.Suspended;
            data.ContinueAt = continueAt;
            data.Result = serializeResult(result);
            data.Target = keepSameServer ? Database.ServerID : (Guid?)null;

            return Dal.Tasks.Suspend(
                data.ID,
                data.ContinueAt,
                data.Result,
                data.Target);
        }

        /// <summary>
        /// Like the other Suspend, but it also records the ids of the tasks to wait for. waitFor is
        /// enumerated once, after the state check: an empty sequence gives an empty list, and a
        /// null one throws NullReferenceException.
        /// </summary>
        protected bool Suspend(object result, IEnumerable<Task> waitFor, DateTime? continueAt = null, bool keepSameServer = false)
        {
            switch (State)
            {
                case TaskState.InProgress:
                    break;
                default:
                    return false;
            }

            var ids = new List<Guid>();
            foreach (var task in waitFor)
                ids.Add(task.ID);

            data.State = (byte)TaskState.Suspended;
            data.ContinueAt = continueAt;
            data.Result = serializeResult(result);
            data.Target = keepSameServer ? Database.ServerID : (Guid?)null;

            return Dal.Tasks.Suspend(
                data.ID,
                ids,
                data.Result,
                data.ContinueAt,
                data.Target);
        }

        public void Resume()
        {
            // Only a Suspended task can be resumed; for any other state the call does nothing.
            if (State != TaskState.Suspended)
                return;

            // Moves the task back to Queued and drops any scheduled continue time, both in memory
            // and in the database.
            data.State = (byte)TaskState.Queued;
            data.ContinueAt = null;
            Dal.Tasks.Continue(data.ID, false);

            // Wakes the local task runner only when tasks are enabled here and the task is
            // unpinned or pinned to this server; otherwise no local signal is sent.
            if (Configuration.Tasks.Enabled && (data.Target == null || data.Target.Value == Database.ServerID))
                Galdezo.Server.BLL.Tasks.Signal();
        }

        protected internal sealed override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // New records need Create permission and all others need Update, and this check runs
            // before the state is examined.
            if (!Authorized(context, state == DataObjectState.New ? AccessType.Create : AccessType.Update))
                throw new RestAccessDeniedException();

            switch (state)
            {
                case DataObjectState.New:
                    if (!_target.HasValue)
                    {
                        // The overload that takes a target is used only when a target was set
                        // through TargetTask before the commit.
                        Dal.Tasks.Add(data);
                    }
                    else
                    {
                        Dal.Tasks.Add(data, _target.Value);
                    }
                    break;
                // Committing an existing record throws InvalidOperationException even for a caller
                // with Update permission, so the stored task can change only through the lifecycle
                // methods.
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// This and the following sealed overrides only delegate to the base class, and sealing
        /// stops subclasses from replacing that behavior.
        /// </summary>
        protected sealed override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            return base.GetAnnotations(request);
        }

        protected internal sealed override IEnumerable<Policy> Effective(EnvironmentContext context, EffectiveDepth depth, CacheBehavior behavior)
        {
            return base.Effective(context, depth, behavior);
        }

        protected internal sealed override void Set(EnvironmentContext context, string segment, IRestEntity input)
        {
            base.Set(context, segment, input);
        }

        protected sealed override void ChildCommit(EnvironmentContext context, Entity child)
        {
            base.ChildCommit(context, child);
        }

        protected sealed override void ChildDelete(EnvironmentContext context, Entity child)
        {
            base.ChildDelete(context, child);
        }

        /// <summary>
        /// Thread entry point used by app_start.
        /// </summary>
        void run()
        {
            app_run();
        }
    }
}
