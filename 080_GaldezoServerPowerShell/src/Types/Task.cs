/*
 * Wraps an API task, exposing its state, progress, result dictionary and timestamps from the
 * wrapped object.
 */
using System;
using System.Collections.Generic;
using APITask = Galdezo.API.Server.V3.Task;

namespace Galdezo.Server.PowerShell.Types
{
    public class Task : Entity<Guid>
    {
        private readonly APITask _data;

        public API.Server.V3.TaskState State => _data.State;

        public string Type => _data.Type;

        public string Name => _data.Name;

        public int Progress => _data.Progress;

        public Dictionary<string, object> Result => _data.Result;

        /// <summary>
        /// Settings goes through ToHashtable on every read, while Result is passed through
        /// unconverted as a Dictionary.
        /// </summary>
        public System.Collections.Hashtable Settings => ToHashtable(_data.Settings);

        public DateTime CreatedAt => _data.CreatedAt;

        /// <summary>
        /// StartedAt and CompletedAt are nullable, while CreatedAt is not.
        /// </summary>
        public DateTime? StartedAt => _data.StartedAt;

        public DateTime? CompletedAt => _data.CompletedAt;

        internal Task(APITask data) : base(data.ID)
        {
            _data = data;
        }

        internal APITask GetData()
        {
            return _data;
        }
    }
}
