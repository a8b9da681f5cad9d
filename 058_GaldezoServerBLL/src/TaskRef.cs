/*
 * Gives a lightweight reference to a task that copies its name, state and progress and exposes
 * state and progress as REST properties.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Jwt;
using Galdezo.Json;
using Galdezo.Rest;

using Galdezo.Server.Config;

using System;
using System.IO.Compression;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class TaskRef : EntityRef
    {
        [RestProperty]
        public TaskState State { get; }

        [RestProperty]
        public int Progress { get; }

        /// <summary>
        /// Values are copied at construction, so later task changes are not reflected.
        /// </summary>
        protected TaskRef(Task task) : base(task.ID, EntityType.Task)
        {
            Name = task.Name;
            State = task.State;
            Progress = task.Progress;
        }

        /// <summary>
        /// A null task gives a null reference.
        /// </summary>
        internal static TaskRef Get(Task entity)
        {
            if (entity == null)
                return null;

            return new TaskRef(entity);
        }

        /// <summary>
        /// When the task is not found, it still returns a reference carrying the id, with type
        /// Unknown instead of Task.
        /// </summary>
        internal static EntityRef Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default)
        {
            var task = Entities.Get<Task>(context, id, behavior);
            if (task != null)
                return Get(task);

            return new EntityRef(id, EntityType.Unknown);
        }
    }
}
