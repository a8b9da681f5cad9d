/*
 * Runs a task received from the server by looking up its Type string in a registry of factories.
 * Execute creates the matching local task, blocks until it completes and returns its result.
 * CaptureState and RestoreState copy the local task's state, progress and result back onto the
 * server task object. CaptureState yields nothing until Execute has created the local task.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using Galdezo.Agent.Shared;

using SVV1  = Galdezo.API.ServerAgent.V1;



namespace Galdezo.Agent.BLL.TaskHandlers
{

    /// <summary>
    /// Execute a task received from the server
    /// </summary>
    public sealed class RemoteTask : Task
    {

        /// <summary>
        /// Holds the state (as an int), progress and result read from a task when the snapshot is
        /// created.
        /// </summary>
        internal sealed class TaskSnapshot
        {

            public int State
            {

                get;
                set;

            }

            public int Progress
            {

                get;
                set;

            }

            public Dictionary<string, object>? Result
            {

                get;
                set;

            }

            internal TaskSnapshot( Task task )
            {

                State = (int) task.State;
                Progress = task.Progress;
                Result = task.Result;

            }

        }

        private delegate Task TaskFactory( ExecuteContext context, SVV1.Task info );

        /// <summary>
        /// Index initializers assign rather than add, so the repeated package-launch key replaces
        /// the earlier entry instead of throwing. The four package types share one factory; only
        /// the task info passed in differs between them.
        /// </summary>
        private static readonly Dictionary<string, TaskFactory> _REGISTRY = new()
        {

            [ "package-install" ] = PackageExecute.CreateFromTask,
            [ "package-launch" ] = PackageExecute.CreateFromTask,
            [ "package-repair" ] = PackageExecute.CreateFromTask,
            [ "package-uninstall" ] = PackageExecute.CreateFromTask,
            [ "package-launch" ] = PackageExecute.CreateFromTask,
            [ "package-refresh" ] = AgentRefresh.FromTask

        };

        /// <summary>
        /// Static fields initialise in declaration order, so this must stay below _REGISTRY to see
        /// its keys.
        /// </summary>
        private static readonly string[] _handlerKeys = _REGISTRY.Keys.ToArray();

        private readonly SVV1.Task _remote;

        private Task? _local;

        private int _progress;



        internal int StepIndex
        {

            get
            {

                return _progress;

            }

            set
            {

                _progress = value;

            }

        }

        internal static string[] HandlerKeys
        {

            get
            {

                return _handlerKeys;

            }

        }



        public RemoteTask(
            ExecuteContext context,
            SVV1.Task task
        )
        :
        base( context, task )
        {

            _remote = task;

        }



        /// <summary>
        /// Returns null when no local task exists yet, or when both progress and state equal the
        /// server copy. Example: server progress 40 and state 1, local 40 and 1, gives null; local
        /// progress 50 gives a snapshot. A changed Result alone gives null.
        /// </summary>
        internal TaskSnapshot? CaptureState()
        {

            if ( _local == null )
            {

                return null;

            }

            var info = new TaskSnapshot( _local );

            if ( _remote.Progress == info.Progress )
            {

                if ( _remote.State == info.State )
                {

                    return null;

                }

            }

            return info;

        }

        /// <summary>
        /// Writes the snapshot onto the server task object, not onto the local task.
        /// </summary>
        internal void RestoreState( TaskSnapshot info )
        {

            _remote.Progress = info.Progress;
            _remote.Result = info.Result;
            _remote.State = info.State;

        }



        protected override Dictionary<string, object>? Execute()
        {

            // A type missing from the registry fails the task with an AgentException.
            if ( !_REGISTRY.TryGetValue( _remote.Type, out TaskFactory? invoker ) )
            {

                throw new AgentException( $"Task type ({_remote.Type}) is unknown to this agent" );

            } // if

            // _local is assigned before the wait, so CaptureState can see the running task.
            _local = invoker( Context, _remote );

            // If the factory returns null, there is nothing to wait for and Execute returns null.
            _local?.WaitForCompletion();

            return _local?.Result;

        }

    } // RemoteTask

} // Galdezo.Agent.BLL.TaskHandlers
