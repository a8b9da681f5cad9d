/*
 * Base class for agent tasks: it runs a subclass's Execute on a long-running worker and exposes
 * the task's state, times, progress and result as REST properties. The constructor sets the ID,
 * wraps the caller's context in a sub-context with its own progress span, and builds the worker
 * without starting it. Start or Run then runs the worker in the background or on the calling
 * thread. Work records timestamps and stores either the result or an error dictionary, then
 * rethrows any failure. State, IsDone and AsTaskProgress read the worker and the fields that Work
 * fills in.
 */
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Logger;
using Galdezo.Rest;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Galdezo.Agent.BLL
{
    public abstract class Task : Entity<System.Guid>
    {
        /// <summary>
        /// Created unstarted in the constructor, so a task that has not been started still reports
        /// IsDone false and State InProgress.
        /// </summary>
        internal readonly System.Threading.Tasks.Task worker;

        private readonly System.Guid taskID;

        /// <summary>
        /// Set only by Work: it is null after success and holds the thrown exception after failure,
        /// which lets State tell Success from Failed and gives AsTaskProgress its ErrorMessage.
        /// </summary>
        private System.Exception exception;
        private readonly string type;

        private System.DateTime createdAt;
        private System.DateTime? startedAt;
        private System.DateTime? completedAt;

        private Dictionary<string, object> result;
        private readonly Dictionary<string, object> settings;

        private readonly ExecuteContext context;

        /// <summary>
        /// Unique work ID.
        /// </summary>
        public override System.Guid ID { get { return this.taskID; } }

        /// <summary>
        /// Type of the task.
        /// </summary>
        [RestProperty]
        public string Type { get { return this.type; } }

        /// <summary>
        /// Whether the task is hidden.
        /// </summary>
        [RestProperty]
        public bool Hidden { get { return this.Context.Progress.Hidden; } }

        /// <summary>
        /// Progress title.
        /// </summary>
        [RestProperty]
        public string Name { get { return this.Context.Progress.Action ?? this.GetType().Name; } }

        /// <summary>
        /// Title.
        /// </summary>
        [RestProperty]
        public string Title { get { return this.Context.Progress.Action; } }

        /// <summary>
        /// Action message.
        /// </summary>
        [RestProperty]
        public string Action { get { return this.Context.Progress.Action; } }

        /// <summary>
        /// Job state.
        /// </summary>
        [RestProperty]
        public TaskState State
        {
            get
            {
                // For example, if Execute threw, the worker ends faulted and exception is
                // non-null, so the result is Failed.
                if (!this.IsDone)
                    return TaskState.InProgress;
                else if (this.exception == null)
                    return TaskState.Success;
                else
                    return TaskState.Failed;
            }
        }

        /// <summary>
        /// Creation time.
        /// </summary>
        [RestProperty]
        public System.DateTime CreatedAt { get { return this.createdAt; } private set { this.createdAt = value; } }

        /// <summary>
        /// Start time.
        /// </summary>
        [RestProperty]
        public System.DateTime? StartedAt { get { return this.startedAt; } private set { this.startedAt = value; } }

        /// <summary>
        /// Completion time.
        /// </summary>
        [RestProperty]
        public System.DateTime? CompletedAt { get { return this.completedAt; } private set { this.completedAt = value; } }

        /// <summary>
        /// Job progress in percent.
        /// </summary>
        [RestProperty]
        public byte Progress { get { return (byte)System.Math.Ceiling(this.Context.Progress.Percentage); } }

        /// <summary>
        /// Job execution result.
        /// </summary>
        [RestProperty]
        public Dictionary<string, object> Result { get { return this.result; } private set { this.result = value; } }

        /// <summary>
        /// Job execution settings.
        /// </summary>
        [RestProperty]
        public virtual Dictionary<string, object> Settings { get { return this.settings; } }

        /// <summary>
        /// Parent entity; a task has none.
        /// </summary>
        public override Entity Parent { get { return null; } }

        /// <summary>
        /// Context of the task.
        /// </summary>
        protected ExecuteContext Context { get { return this.context; } }

        internal bool IsDone { get { return this.worker.IsCompleted; } }

        protected Task(ExecuteContext context, Galdezo.API.ServerAgent.V1.Task task = null)
        {
            // Reuses the ID of the given API task when one is passed; otherwise a new Guid is
            // generated.
            this.taskID = task?.ID ?? System.Guid.NewGuid();

            // Create sub context with sub progress
            this.context = new ExecuteContext(context, context.Progress.Span(1));

            // Create a new task that runs asynchronously
            this.worker = new System.Threading.Tasks.Task(() => Work(), TaskCreationOptions.LongRunning);

            this.CreatedAt = System.DateTime.UtcNow;
            // The lowercased runtime class name, e.g. a subclass named UpdateTask gives
            // "updatetask".
            this.type = this.GetType().Name.ToLowerInvariant();
        }

        /// <summary>
        /// Access control for this entity in the environment context.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            // Checked first, so Delete and Update are refused even for system tokens.
            if (action == BLL.Authorization.Delete || action == BLL.Authorization.Update)
                return false;

            // System tokens are allowed every other action.
            if (environment.Token is AccessTokenSystem)
                return true;

            var envToken = this.Context?.Environment;

            // The session IDs are compared only when both sides have a user session; if either
            // lacks one, the decision falls to the base check.
            if (environment.UserSession != null && envToken.UserSession != null)
            {
                if (!environment.UserSession.ID.Equals(envToken.UserSession.ID))
                    return false;
            }

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Returns at once; the worker runs in the background.
        /// </summary>
        internal void Start()
        {
            this.Run(false);
        }

        internal void Run(bool wait)
        {
            try
            {
                if (wait)
                {
                    // Runs Work on the calling thread; Wait then turns a faulted worker into an
                    // AggregateException, whose inner exception is rethrown by the catch with its
                    // original stack trace.
                    this.worker.RunSynchronously();
                    this.worker.Wait();
                }
                else
                    this.worker.Start();
            }
            catch (System.AggregateException aggregateException)
            {
                // Unwrap the aggregate exception, because we want the actual exception, not the task exception.
                if (aggregateException.InnerException != null)
                    ExceptionDispatchInfo.Capture(aggregateException.InnerException).Throw();
            }
        }

        /// <summary>
        /// Unlike Run, this does not unwrap, so a failed task surfaces here as an
        /// AggregateException.
        /// </summary>
        internal void WaitForCompletion()
        {
            this.worker.Wait();
        }

        private void Work()
        {
            // Cleared only for an AgentException whose ResumeAction is Continue or
            // ShutdownRequestedResume, which keeps that failure out of the error log.
            bool log = true;

            try
            {
                // StartedAt is set before Execute runs, and CompletedAt only after it succeeds, so
                // a failed task keeps CompletedAt null.
                this.StartedAt = System.DateTime.UtcNow;
                this.Result = Execute();
                this.CompletedAt = System.DateTime.UtcNow;
                // The sub-progress is marked complete only on success.
                this.Context.Progress.Complete();
                this.exception = null;
            }
            catch (AgentException ex)
            {
                this.exception = ex;
                // Replaces the result with an error dictionary, so REST clients see the agent
                // error code and message.
                this.Result = new Dictionary<string, object>
                {
                    { "error", ex.Code },
                    { "message", ex.Message }
                };

                if (ex.ResumeAction == ResumeAction.Continue ||
                    ex.ResumeAction == ResumeAction.ShutdownRequestedResume)
                    log = false;

                // Rethrowing faults the worker, which makes IsDone true and State Failed.
                throw;
            }
            catch (System.Exception ex)
            {
                // Any other exception is reported with the UnexpectedError code and is always
                // logged.
                this.exception = ex;
                this.Result = new Dictionary<string, object>
                {
                    { "error", AgentErrorCode.UnexpectedError },
                    { "message", ex.Message }
                };

                throw;
            }
            finally
            {
                // Runs after the catch block has recorded the exception and before the exception
                // leaves Work.
                if (this.exception != null && log)
                    LogManager.Write(LogLevel.Error, "The " + this.GetType().Name + " failed.", this.exception);
            }
        }

        /// <summary>
        /// Subclasses return their result dictionary here; Work handles any exception they throw.
        /// </summary>
        protected abstract Dictionary<string, object> Execute();

        /// <summary>
        /// Create task progress.
        /// </summary>
        public TaskProgress AsTaskProgress()
        {
            // Create TaskProgress
            TaskProgress progress = new TaskProgress()
            {
                ID = this.ID,
                State = (TaskProgressState)this.State,
                Name = this.Name,
                Title = this.Title,
                Action = this.Action,
                Progress = this.Progress,
                ErrorMessage = this.exception?.Message,
                Hidden = this.Hidden,
                Result = this.Result
            };

            // A snapshot of the current values; State is cast to TaskProgressState by its
            // underlying value.
            return progress;
        }
    }
}
