/*
 * Runs batches of trigger handlers one batch at a time on a single background worker. EnqueueBatch
 * copies the handlers into a TriggerBatch, queues it and starts a long-running task if none is
 * active. RunWorker drains the queue and ends itself when it finds the queue empty. Callers can
 * block on a batch with Wait until all its handlers have run.
 */
using Galdezo.Agent.BLL;
using Galdezo.Logger;

internal sealed class TriggerDispatcher
{
    private readonly object syncRoot = new();
    private readonly Queue<TriggerBatch> queue = new();
    /// <summary>
    /// Completed while no worker runs; replaced by a new task when work arrives.
    /// </summary>
    private System.Threading.Tasks.Task worker = System.Threading.Tasks.Task.CompletedTask;

    private void RunWorker()
    {
        LogManager.Write(LogLevel.Trace, "Starting execute worker.");
        while(true)
        {
            TriggerBatch? batch = null;

            lock(syncRoot)
            {
                if(queue.Count == 0)
                {
                    LogManager.Write(LogLevel.Trace, "No workitem left. Stopping worker.");
                    // Reset under the same lock EnqueueBatch uses, so a batch queued after this
                    // point starts a fresh worker instead of being left in the queue.
                    worker = System.Threading.Tasks.Task.CompletedTask;
                    break;
                }

                batch = queue.Dequeue();
            }

            // Runs outside the lock so new batches can be queued while handlers execute.
            batch.Run();
        }
    }

    internal TriggerBatch EnqueueBatch(EnvironmentContextToken context, IEnumerable<TriggerHandler> handlers)
    {
        TriggerBatch batch = new(context, handlers);

        // Empty batches are never queued; their completed event is already set, so Wait returns at
        // once.
        if(batch.IsEmpty)
        {
            return batch;
        }

        lock(syncRoot)
        {
            queue.Enqueue(batch);

            if(queue.Count > 0 && worker.IsCompleted)
            {
                worker = new(RunWorker, TaskCreationOptions.LongRunning);
                worker.Start();
            }
        }

        return batch;
    }


    internal sealed class TriggerBatch
    {
        private readonly ManualResetEvent completed = new(false);
        private readonly EnvironmentContextToken context;
        private readonly List<TriggerHandler> handlers;

        internal bool IsEmpty => handlers.Count == 0;
        internal int Count => handlers.Count;

        internal TriggerBatch(EnvironmentContextToken context, IEnumerable<TriggerHandler> handlers)
        {
            this.context = context;
            // Copies the handlers, so the batch keeps the set it was given even if the source
            // changes later.
            this.handlers = new List<TriggerHandler>(handlers);

            if(IsEmpty)
            {
                completed.Set();
            }
        }

        internal void Run()
        {
            foreach(TriggerHandler handler in handlers)
            {
                LogManager.Write(LogLevel.Trace, $"Executing trigger {handler.HandlerName} with type {handler.EventType} initiated by {context.UserSession?.Name ?? "Server"}.");

                try
                {
                    handler.Execute(context);
                }
                catch(Exception ex)
                {
                    LogManager.Write(LogLevel.Trace, $"Exception during execution of {handler.HandlerName} with type {handler.EventType} initiated by {context.UserSession?.Name ?? "Server"}.", ex);
                    // A failing handler is logged and the rest of the batch still runs.
                    continue;
                }
                LogManager.Write(LogLevel.Trace, $"Finished executing trigger {handler.HandlerName} with type {handler.EventType} initiated by {context.UserSession?.Name ?? "Server"}.");
            }

            // Set after every handler has run or failed, releasing any Wait callers.
            completed.Set();
        }

        internal void Wait()
        {
            completed.WaitOne();
        }
    }
}
