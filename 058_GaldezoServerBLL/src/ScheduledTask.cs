/*
 * Wraps a stored scheduled-task record so it can be read, edited, authorized, saved, deleted and
 * started through REST. Notifications, triggers and settings live in memory as objects: Initialize
 * parses them from the record's JSON strings when a stored record is loaded, and InternalCommit
 * writes them back as JSON before adding or modifying the record. On commit, NextScheduleExecution
 * picks the soonest future run from the trigger list, and it is recomputed on modify only when
 * Enabled or Triggers changed. Start queues a new task run through the data layer and returns it,
 * and IsAuthorized adds rules for system-owned schedules and for starting.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Orchestrator for automated execution of <see cref="Task">Tasks</see>.
    /// </summary>
    public class ScheduledTask : Entity<Guid, DAL.ScheduledTask>, IEntity, IEntityName
    {
        /// <summary>
        /// Texts of the errors a scheduled task raises. Their resource is not in the tree: each hands on its key.
        /// </summary>
        private static class Messages
        {
            /// <summary>
            /// Each constant's value is its own identifier, so an exception built from it carries
            /// that key text, for example "PropertyModificationDisallowed".
            /// </summary>
            internal const String PropertyModificationDisallowed = nameof(PropertyModificationDisallowed);
            internal const String UnknownTaskSchedule = nameof(UnknownTaskSchedule);
            internal const String ScheduledTaskServerExpected = nameof(ScheduledTaskServerExpected);
            internal const String ScheduledTaskAlreadyExists = nameof(ScheduledTaskAlreadyExists);
            internal const String ScheduledTaskCouldNotBeStarted = nameof(ScheduledTaskCouldNotBeStarted);
        }

        /// <summary>
        /// Task settings.
        /// </summary>
        private Dictionary<string, Object> settings = null;

        /// <inheritdoc />
        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public String Name
        {
            get { return data.Name; }
            set { data.Name = value; }
        }

        /// <summary>
        /// Schedule.
        /// </summary>
        [RestProperty(Required = true, Nullable = false)]
        public String Type
        {
            get { return data.Type; }
            set
            {
                // Type can be set only while the record is still New; any other state throws
                // before the registration check runs, so a stored schedule never changes its type.
                switch (data.ObjectState)
                {
                    case DataObjectState.New:
                        break;
                    default:
                        throw new ArgumentException(Messages.PropertyModificationDisallowed, "Type");
                }

                // A value not registered with Tasks throws InvalidOperationException, and
                // data.Type keeps its previous value.
                if (!Tasks.IsRegistered(value))
                {
                    throw new InvalidOperationException(Messages.UnknownTaskSchedule);
                }

                data.Type = value;
            }
        }

        /// <summary>
        /// Enable or disable task schedule.
        /// </summary>
        [RestProperty]
        public Boolean Enabled
        {
            get { return data.Enabled; }
            set { data.Enabled = value; }
        }

        /// <summary>
        /// Enable or disable on-demand task scheduling.
        /// </summary>
        [RestProperty]
        public Boolean OnDemand
        {
            get { return data.OnDemand; }
            set { data.OnDemand = value; }
        }

        /// <summary>
        /// Instruct scheduler to allow multiple tasks in parallel.
        /// </summary>
        [RestProperty]
        public ScheduledTaskMultiInstance MultiInstance
        {
            // The record holds the mode as a Byte, so the getter and setter cast between that byte
            // and the enum.
            get { return (ScheduledTaskMultiInstance)(data.MultiInstance); }
            set { data.MultiInstance = (Byte)value; }
        }

        /// <summary>
        /// Last execution.
        /// </summary>
        [RestProperty]
        public DateTime? LastRun
        {
            get { return data.LastRun; }
        }

        /// <summary>
        /// Next execution.
        /// </summary>
        [RestProperty]
        public DateTime? NextRun
        {
            get { return data.NextRun; }
        }

        /// <summary>
        /// Associated resource ID.
        /// </summary>
        [RestProperty]
        public EntityRef TargetRef
        {
            get
            {
                // No stored target gives a null reference instead of a lookup.
                if (data.Target == null)
                {
                    return null;
                }

                // The reference is resolved under the System context as a Server name reference,
                // while Target below resolves through the caller's current context.
                return EntityRef.Get(EnvironmentContext.System, EntityType.Server, data.Target.Value, EntityRefType.Name);
            }
        }

        /// <summary>
        /// Associated resource ID.
        /// </summary>
        [RestProperty]
        public Entity<Guid> Target
        {
            get
            {
                if (data.Target == null)
                {
                    return null;
                }

                return Entities.Get<Server>(EnvironmentContext.Current, data.Target.Value);
            }
            set
            {
                // Assigning null clears the stored target and skips the type check.
                switch (value)
                {
                    case null:
                        data.Target = null;
                        return;
                }

                // Only a Server entity is accepted; any other entity type throws ArgumentException
                // and leaves the stored target unchanged.
                if (!(value is Server))
                {
                    throw new ArgumentException(Messages.ScheduledTaskServerExpected, "Target");
                }

                // Only the server's ID is kept in the record; the entity is looked up again on
                // each read of Target.
                data.Target = value.ID;
            }
        }

        /// <summary>
        /// Last execution.
        /// </summary>
        [RestProperty]
        public Task LastRunTask
        {
            get
            {
                if (data.LastRunTask == null)
                {
                    return null;
                }

                return Entities.Get<Task>(EnvironmentContext.Current, data.LastRunTask.Value);
            }
        }

        /// <summary>
        /// Last execution reference.
        /// </summary>
        [RestProperty]
        public TaskRef LastRunTaskRef
        {
            get
            {
                if (data.LastRunTask == null)
                {
                    return null;
                }

                // The reference is read with CacheBehavior.Fresh under the System context; because
                // of the 'as' cast, a result that is not a TaskRef comes back as null.
                return TaskRef.Get(EnvironmentContext.System, data.LastRunTask.Value, CacheBehavior.Fresh) as TaskRef;
            }
        }

        /// <summary>
        /// Optional description.
        /// </summary>
        [RestProperty(Searchable = true)]
        public String Description
        {
            get { return data.Description; }
            set { data.Description = value; }
        }

        /// <summary>
        /// Handling of notification on certain events.
        /// </summary>
        [RestProperty]
        public ScheduledTaskNotifications Notifications
        {
            // The value is held only in the field until InternalCommit serializes it into
            // data.Notification.
            get { return notifications; }
            set { notifications = value; }
        }

        /// <summary>
        /// Triggers to initiate an execution.
        /// </summary>
        [RestProperty(Nullable = false)]
        public ScheduledTaskTrigger[] Triggers
        {
            // The array belongs to the triggers wrapper, and the whole wrapper is serialized to
            // data.Triggers on commit.
            get { return triggers.Triggers; }
            set { triggers.Triggers = value; }
        }

        /// <summary>
        /// Task settings.
        /// </summary>
        [RestProperty]
        public Dictionary<String, Object> Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        /// <summary>
        /// Related <see cref="Task">Tasks</see> instance.
        /// </summary>
        [RestProperty]
        public Tasks Tasks
        {
            // Each read builds a new Tasks instance scoped to this schedule's ID alone.
            get { return Tasks.Create(new Guid[] { ID }); }
        }

        /// <summary>
        /// Creating entity.
        /// </summary>
        [RestProperty]
        public EntityRef Source
        {
            // The creating entity is resolved through the elevated form of the current context as
            // a minimal reference.
            get { return EntityRef.Get((EnvironmentContext)EnvironmentContext.Current.Elevated, data.Parent, EntityRefType.Minimal); }
        }

        /// <inheritdoc />
        public override IEntity Parent
        {
            // The null-conditional means a missing current context passes a null context to
            // Entities.Get rather than throwing here.
            get { return Entities.Get((EnvironmentContext)EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.Default); }
        }

        /// <summary>
        /// Creating entity ID.
        /// </summary>
        internal Guid ParentID
        {
            get { return data.Parent; }
            set { data.Parent = value; }
        }

        /// <summary>
        /// Local reference ID.
        /// </summary>
        internal Guid? TargetID
        {
            get { return data.Target; }
        }

        /// <summary>
        /// Schedule settings.
        /// </summary>
        private ScheduledTaskTriggers triggers = new ScheduledTaskTriggers();

        /// <summary>
        /// Notification settings.
        /// </summary>
        private ScheduledTaskNotifications notifications = new ScheduledTaskNotifications();

        /// <summary>
        /// Create a new entity.
        /// </summary>
        public ScheduledTask() : base(new DAL.ScheduledTask { OnDemand = true })
        {
        }

        /// <summary>
        /// Create a new entity using the specified entity.
        /// </summary>
        /// <param name="entity">Entity to copy.</param>
        internal ScheduledTask(DAL.ScheduledTask entity) : base(entity)
        {
            // Only records that already exist are initialized from their JSON columns; a New
            // record keeps the field defaults: empty notifications, empty triggers and null
            // settings.
            switch (entity.ObjectState)
            {
                case DataObjectState.New:
                    break;

                default:
                    Initialize();
                    break;
            }
        }

        /// <inheritdoc />
        protected internal override Boolean IsAuthorized(EnvironmentContext environment, string action)
        {
            // A schedule whose parent is the system database ID refuses "write". InternalCommit
            // asks for "write" only when creating, so such schedules cannot be created here, while
            // "modify" falls through to the base check.
            switch (data.Parent)
            {
                case Guid g when g.Equals(Database.System.ID) && action.Equals("write"):

                    // System owned schedules cannot be written

                    return false;
            }

            // Starting needs both OnDemand and Enabled; for example Enabled true with OnDemand
            // false gives false, so "start" is refused before the base check.
            switch (data.OnDemand && data.Enabled)
            {
                case false when action.Equals("start"):

                    // Never start if disabled, etc...

                    return false;
            }

            // Default

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Get annotations.
        /// </summary>
        /// <param name="request">Request context.</param>
        /// <returns>Annotations.</returns>
        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            // Default annotations

            foreach (var annotation in base.GetAnnotations(request))
            {
                // Base annotations are always emitted first, and the start flag can only follow
                // them.
                yield return annotation;
            }

            // Include start operation flag

            switch (request.Metadata)
            {
                // The StartOperation flag is added only at full metadata and reports the same
                // start authorization that Start itself enforces; the session is cast with 'as',
                // so a non-EnvironmentContext session yields a null context.
                case ODataMetadataLevel.Full:
                    var context = request.Session as EnvironmentContext;
                    yield return new RestBooleanAnnotation("StartOperation", Authorized(context, "start"));
                    break;
            }
        }

        /// <summary>
        /// Initialize after load.
        /// </summary>
        protected void Initialize()
        {
            // A null or empty notification string gives a fresh default object instead of parsing.
            switch (String.IsNullOrEmpty(data.Notification))
            {
                case true:
                    Notifications = new ScheduledTaskNotifications();
                    break;

                default:
                    Notifications = JsonSerializer.FromString<ScheduledTaskNotifications>(data.Notification, System.Contract);
                    break;
            }

            // Triggers follow the same rule: an empty string gives an empty trigger wrapper,
            // otherwise the JSON is parsed with the system contract.
            switch (String.IsNullOrEmpty(data.Triggers))
            {
                case true:
                    triggers = new ScheduledTaskTriggers();
                    break;

                default:
                    triggers = JsonSerializer.FromString<ScheduledTaskTriggers>(data.Triggers, System.Contract);
                    break;
            }

            // Settings are parsed without the contract, and the 'as' cast leaves Settings null
            // when the JSON is not an object dictionary.
            switch (String.IsNullOrEmpty(data.Settings))
            {
                case true:
                    Settings = null;
                    break;

                default:
                    Settings = JsonSerializer.FromString(data.Settings) as Dictionary<String, Object>;
                    break;
            }
        }

        /// <inheritdoc />
        protected sealed override void InternalDelete(EnvironmentContext context)
        {
            // Deletion is refused with an access-denied exception before the data layer is
            // touched.
            switch (Authorized(context, "delete"))
            {
                case false:
                    throw new RestAccessDeniedException();
            }

            try
            {
                // If the record is still referenced, the data layer's exception is turned into a
                // REST referenced error naming this schedule; the bare throw re-raises every other
                // data-layer exception unchanged.
                DAL.ScheduledTasks.Remove(ID);
            }
            catch (DalException e)
            {
                switch (e)
                {
                    case DalReferencedException _:
                        throw new RestResourceReferencedException(Name);
                }
                throw;
            }
        }

        /// <inheritdoc />
        protected internal sealed override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // Creating a schedule checks "write" and updating one checks "modify", so the two
            // cases can be authorized differently.
            switch (Authorized(context, state == DataObjectState.New ? "write" : "modify"))
            {
                case false:
                    throw new RestAccessDeniedException();
            }

            // The in-memory objects are serialized into the record before the change check and the
            // save, so an edit to Triggers already sits in data.Triggers when NextRun is computed
            // from it.
            data.Notification = JsonSerializer.ToString(Notifications, System.Contract);
            data.Triggers = JsonSerializer.ToString(triggers, System.Contract);
            // Null settings are stored as null rather than as serialized JSON.
            data.Settings = Settings != null ? JsonSerializer.ToString(Settings, System.Contract) : null;

            try
            {
                switch (state)
                {
                    // A new schedule always gets a NextRun from the current UTC time, whether or
                    // not it is enabled.
                    case DataObjectState.New:

                        // Initial scheduling

                        data.NextRun = NextScheduleExecution(DateTime.UtcNow, data.Triggers);

                        // REST property validation will ensure Type cannot be null below

                        DAL.ScheduledTasks.Add(data);
                        break;

                    default:

                        // Check if modification affects scheduling

                        var changed = data.Changed();

                        // Worked cases: Enabled changed to false clears NextRun; Enabled changed
                        // to true, or Enabled unchanged while Triggers changed, sets recalculate;
                        // any other edit keeps the stored NextRun.
                        var recalculate = false;
                        switch (changed.Contains("Enabled"))
                        {
                            // The guard order matters: the disabled case must be tested before the
                            // plain true case, or disabling would recalculate instead of clearing
                            // NextRun.
                            case true when !data.Enabled:

                                // Disabled, no need for scheduling

                                data.NextRun = null;
                                break;

                            case true:
                            case false when changed.Contains("Triggers"):

                                // Schedule changed, need recalculation

                                recalculate = true;
                                break;

                            default:
                                break;
                        }

                        // Recalculation also needs Enabled, so a trigger edit on a disabled
                        // schedule leaves NextRun as it was.
                        switch (recalculate && data.Enabled)
                        {
                            case true:

                                // Recalculate scheduling, update database item

                                data.NextRun = NextScheduleExecution(DateTime.UtcNow, data.Triggers);
                                break;
                        }

                        // Update database item

                        DAL.ScheduledTasks.Modify(data);
                        break;
                }
            }
            catch (DalException e)
            {
                switch (e)
                {
                    // A duplicate record becomes a REST duplicate-resource error; every other
                    // data-layer exception is re-raised unchanged.
                    case DalDuplicateException _:
                        throw new RestDuplicateResourceException(Messages.ScheduledTaskAlreadyExists);
                }
                throw;
            }
        }

        /// <summary>
        /// Start task execution.
        /// </summary>
        /// <param name="context">Environment context.</param>
        /// <param name="localReference">Optional local reference.</param>
        internal BLL.Task Start(EnvironmentContext context, Guid? localReference = null)
        {
            // The "start" check includes the OnDemand and Enabled rule from IsAuthorized, so a
            // disabled schedule fails here with access denied.
            switch (Authorized(context, "start"))
            {
                case false:
                    throw new RestAccessDeniedException();
            }

            // Queue a new task

            var scope = (String)null;
            // Only a User context sets a scope, which starts as the user's ID; any other context
            // leaves scope null.
            switch (context.User)
            {
                case User u:

                    // Restrict to user specific keys

                    scope = u.ID;
                    switch (scope)
                    {
                        // For a system-owned schedule started inside a zone, the scope becomes the
                        // zone ID, a slash and the user ID, for example zone Z and user U give
                        // "Z/U".
                        case String _ when context.Zone != null && ParentID.Equals(Database.System.ID):
                            scope = $"{context.Zone.ID}/{scope}";
                            break;
                    }

                    break;
            }

            // The last argument is the explicit localReference when given; otherwise it is this
            // server's ID when PreferSelf and task processing are both enabled in configuration,
            // and null otherwise. The data layer returns a nullable task ID.
            var id = DAL.ScheduledTasks.Start(ID, Database.ServerID, scope, localReference ?? (Galdezo.Server.Config.Configuration.Tasks.PreferSelf && Galdezo.Server.Config.Configuration.Tasks.Enabled ? Database.ServerID : (Guid?)null));

            // Test if task is null and abort if so
            // (This will result in no change to next scheduled run)

            BLL.Task task = null;
            switch (id)
            {
                case null:
                    break;

                default:

                    // Poke task scheduler as it may have tasks in queue

                    switch (Galdezo.Server.Config.Configuration.Tasks.Enabled)
                    {
                        case true:
                            // The scheduler is signalled only when task processing is enabled on
                            // this server.
                            Tasks.Signal();
                            break;
                    }

                    // Read back and return the created task

                    task = Entities.Get<BLL.Task>(id.Value, CacheBehavior.Valid, CacheAccess.Default);
                    break;
            }
            return task;
        }

        /// <summary>
        /// REST action form of Start: it uses the session as the context and turns a null result
        /// into a bad-request error instead of returning nothing.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Action)]
        public BLL.Task Start(RestRequestContext request)
        {
            // Start execution

            var context = request.Session as EnvironmentContext;
            // The optional local reference is not passed here, so the configuration rule above
            // picks the target.
            var task = Start(context);
            switch (task)
            {
                case null:
                    throw new RestBadRequestException(Messages.ScheduledTaskCouldNotBeStarted);
            }

            // Return queued task

            return task;
        }

        /// <summary>
        /// Calculate next scheduled execution.
        /// </summary>
        /// <remarks>
        /// This logic may need to be externalized at some point, when more schedule types appear.
        /// </remarks>
        /// <param name="reference">UTC reference for current time.</param>
        /// <param name="schedule">Schedule settings.</param>
        /// <returns>UTC date-time.</returns>
        internal static DateTime? NextScheduleExecution(DateTime reference, String schedule)
        {
            // A null schedule string yields no run at all, without parsing.
            switch (schedule)
            {
                case null:

                    // A bit nonsensical, but will ensure no future runs

                    return null;
            }

            var settings = JsonSerializer.FromString<ScheduledTaskTriggers>(schedule, System.Contract);

            // Start with something large at first so we have something to compare to

            var scheduled = DateTime.MaxValue;
            // Each trigger gives one candidate: a base date from its type, plus Hour*60+Minute
            // minutes, and the smallest candidate wins. Triggers with a missing weekday, an
            // invalid day or an unknown type are skipped with continue.
            foreach (var trigger in settings.Triggers)
            {
                DateTime base_;

                switch (trigger.Type)
                {
                    // A daily trigger always starts from tomorrow's midnight, even when today's
                    // time is still ahead; for example at 08:00 a 09:30 trigger gives tomorrow
                    // 09:30.
                    case ScheduledTaskTriggerType.Daily:

                        // Next day

                        base_ = reference.Date.AddDays(1.0);
                        break;

                    default:

                        // Resolve day of week

                        switch (trigger.Type)
                        {
                            case ScheduledTaskTriggerType.Weekly:
                                switch (trigger.WeekDay)
                                {
                                    // The formula counts days from tomorrow to the wanted weekday.
                                    // For example, if the reference is a Wednesday, tomorrow is
                                    // Thursday (4), and a Monday (1) trigger gives (7+1-4)%7 = 4,
                                    // so Thursday plus 4 days is Monday; a trigger on the
                                    // reference's own weekday lands 7 days later.
                                    case DayOfWeek d:

                                        // Next matching day of week, starting tomorrow

                                        base_ = reference.Date.AddDays(1.0).AddDays((7 + ((Int32)d - (Int32)reference.Date.AddDays(1.0).DayOfWeek)) % 7);
                                        break;

                                    default:
                                        continue;
                                }
                                break;

                            default:

                                // Resolve day of month

                                switch (trigger.Type)
                                {
                                    case ScheduledTaskTriggerType.Monthly:
                                        // Only days 1 to 31, or -1 meaning the month's last day,
                                        // are accepted.
                                        switch ((trigger.Day >= 1 && trigger.Day <= 31) || trigger.Day == -1)
                                        {
                                            case true:
                                                var first = new DateTime(reference.Year, reference.Month, 1);
                                                var days = DateTime.DaysInMonth(first.Year, first.Month);
                                                var dayOfMonth = (Int32)(trigger.Day == -1 ? days : trigger.Day);
                                                // A reference day on or after the target day moves
                                                // to the next month, regardless of the time of day;
                                                // for example on the 20th a Day 15 trigger gives the
                                                // 15th of next month, and Day -1 on a month's last
                                                // day gives next month's last day.
                                                switch (reference.Day >= dayOfMonth)
                                                {
                                                    case true:

                                                        // Next month

                                                        first = first.AddMonths(1);
                                                        // The day count and the last-day value are
                                                        // recomputed for the new month, so Day -1 follows
                                                        // that month's length.
                                                        days = DateTime.DaysInMonth(first.Year, first.Month);
                                                        dayOfMonth = (Int32)(trigger.Day == -1 ? days : trigger.Day);
                                                        break;
                                                }

                                                // Move to next month if day not within

                                                while (dayOfMonth > days)
                                                {
                                                    // Next month

                                                    first = first.AddMonths(1);
                                                    // Months too short for the fixed day are skipped,
                                                    // for example Day 31 in a 30-day month moves on to
                                                    // the next 31-day month. Day -1 always equals the
                                                    // month length, so it never loops here.
                                                    days = DateTime.DaysInMonth(first.Year, first.Month);
                                                }

                                                // Move to day of month

                                                base_ = first.AddDays(dayOfMonth - 1);
                                                break;

                                            default:
                                                continue;
                                        }
                                        break;

                                    default:

                                        // Resolve interval

                                        switch (trigger.Type)
                                        {
                                            // An interval trigger counts from the reference time
                                            // itself, so Hour 2 Minute 30 gives reference plus two
                                            // and a half hours.
                                            case ScheduledTaskTriggerType.Interval:

                                                // Calculated directly in the following logic

                                                base_ = reference;
                                                break;

                                            default:

                                                // Resolve one-time execution

                                                switch (trigger.Type)
                                                {
                                                    // A startup trigger takes DateTime.MaxValue, so it
                                                    // never becomes the soonest candidate.
                                                    case ScheduledTaskTriggerType.ServerStartup:

                                                        // Avoid any scheduling

                                                        base_ = DateTime.MaxValue;
                                                        break;

                                                    default:
                                                        continue;
                                                }
                                                break;
                                        }
                                        break;
                                }
                                break;
                        }
                        break;
                }

                // Schedule trigger

                base_ = base_.AddMinutes(trigger.Hour * 60 + trigger.Minute);

                // Select soonest

                switch (scheduled > base_)
                {
                    // Only a strictly earlier candidate replaces the current one.
                    case true:

                        // Using smallest date that corresponds to next execution

                        scheduled = base_;
                        break;
                }
            }

            // Return soonest execution, if any

            switch (scheduled)
            {
                // MaxValue remaining means no trigger produced a date: the list was empty, every
                // trigger was skipped, or only startup triggers were present. The result is then
                // null, meaning no scheduled run.
                case DateTime d when d == DateTime.MaxValue:

                    // Never

                    return null;

                default:
                    return scheduled;
            }
        }
    }
}
