/*
 * Adapts a delegate run on a Task to the IAsyncResult Begin/End pattern. BeginRun pairs the
 * delegate with a new TaskAsyncResult in a WorkItem and starts it on the task factory.
 * WorkItem.Execute runs the delegate and passes either its return value or its exception to
 * Complete, which stores them, signals the wait handle and then invokes the callback. EndRun
 * blocks on that handle, then returns the result or throws the stored exception. VersionInfo sets
 * version numbers in its static constructor and formats them into a string.
 */
using System;
using Galdezo.Json;

internal sealed class TaskAsyncResult : IAsyncResult
{
    private readonly object asyncState;
    private readonly AsyncCallback callback;
    private readonly System.Threading.EventWaitHandle waitHandle;
    private object result;
    private Exception exception;
    internal TaskAsyncResult(AsyncCallback callback, object state)
    {
        // Manual reset keeps the handle signaled after completion, so IsCompleted and any number
        // of later waits all see it.
        waitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
        asyncState = state;
        this.callback = callback;
    }
    public object AsyncState { get { return asyncState; } }
    public System.Threading.WaitHandle AsyncWaitHandle { get { return waitHandle; } }
    public bool CompletedSynchronously { get { return false; } }
    /// <summary>
    /// A zero timeout polls the handle without blocking.
    /// </summary>
    public bool IsCompleted { get { return waitHandle.WaitOne(0); } }
    internal void Complete(object value, Exception error)
    {
        // Result and exception are stored before the handle is set, so a thread woken in EndRun
        // reads the final values.
        result = value;
        exception = error;
        waitHandle.Set();
        if (callback != null)
        {
            // The callback runs on the worker thread after the handle is signaled.
            callback(this);
        }
    }
    internal static IAsyncResult BeginRun(Func<object> func, AsyncCallback callback, object state, System.Threading.Tasks.TaskCreationOptions options = System.Threading.Tasks.TaskCreationOptions.None)
    {
        var workItem = new WorkItem();
        workItem.func = func;
        workItem.owner = new TaskAsyncResult(callback, state);
        // The caller gets the IAsyncResult at once; completion is reported only through the handle
        // and the callback.
        System.Threading.Tasks.Task.Factory.StartNew(workItem.Execute, options);
        return workItem.owner;
    }
    internal static object EndRun(IAsyncResult asyncResult)
    {
        {
            var taskResult = asyncResult as TaskAsyncResult;
            {
                if (taskResult == null)
                {
                    // Only instances produced by BeginRun can be ended.
                    throw new ArgumentException(StringTable.kt("", 59564), StringTable.kt("", 63086));
                }
                taskResult.waitHandle.WaitOne();
                if (taskResult.exception != null)
                {
                    // The worker's exception object is thrown again on the thread that calls
                    // EndRun.
                    throw taskResult.exception;
                }
                return taskResult.result;
            }
        }
    }
    private sealed class WorkItem
    {
        public TaskAsyncResult owner;
        public Func<object> func;
        public WorkItem()
        {
        }
        internal void Execute()
        {
            try
            {
                // A value returned normally is paired with a null error; a thrown exception
                // reaches Complete through the catch below with a null result.
                owner.Complete(func(), null);
            }
            catch (Exception error)
            {
                owner.Complete(null, error);
            }
        }
    }
}
internal static class VersionInfo
{
    internal static int Major;
    internal static int Minor;
    internal static int Build;
    internal static int Revision;
    internal static string Edition;
    internal static string Suffix;
    static VersionInfo()
    {
        Major = 4;
        Minor = 2;
        Build = 3735;
        Revision = 5913;
        Edition = "";
        Suffix = StringTable.kt("", 57667);
        if (System.String.IsNullOrWhiteSpace(Edition) || Edition.Equals(StringTable.kt("", 62601), System.StringComparison.OrdinalIgnoreCase) || Edition.Equals(StringTable.kt("", 57867), System.StringComparison.OrdinalIgnoreCase) || Edition.StartsWith(StringTable.kt("", 61658), System.StringComparison.OrdinalIgnoreCase))
        {
            Suffix = StringTable.kt("", 57667);
        }
        else
        {
            Suffix = Edition;
        }
    }
    /// <summary>
    /// Joins Major, Minor, Build and Revision with the same separator, and appends Suffix between
    /// two further strings only when Suffix differs from the compared string.
    /// </summary>
    internal static string ToVersionString()
    {
        return Major.ToString() + StringTable.kt("", 59426) + Minor.ToString() + StringTable.kt("", 59426) + Build.ToString() + StringTable.kt("", 59426) + Revision.ToString() + (!Suffix.Equals(StringTable.kt("", 63361)) ? StringTable.kt("", 60093) + Suffix + StringTable.kt("", 63168) : "");
    }
}
