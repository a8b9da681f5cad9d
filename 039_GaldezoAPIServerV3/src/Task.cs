using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Task, object>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a task.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Task")]
	public class Task : Entity<Guid>
	{
		/// <summary>
		/// Name of the task.
		/// </summary>
		[RestProperty]
		public string Name { get; protected set; }

		/// <summary>
		/// Type of the task.
		/// </summary>
		[RestProperty]
		public string Type { get; protected set; }

		/// <summary>
		/// Identity that created the task.
		/// </summary>
		[RestProperty]
		public IdentityRef CreatedBy { get; protected set; }

		/// <summary>
		/// 2015-10-08 16:52:03 [UTC]
		/// 
		/// Timestamp on which the entity has been created.
		/// </summary>
		[RestProperty]
		public DateTime CreatedAt { get; protected set; }

		/// <summary>
		/// Identity that started the task... may be null if started automatically
		/// </summary>
		[RestProperty]
		public EntityRef StartedBy { get; protected set; }

		/// <summary>
		/// 2015-10-08 16:52:03 [UTC]
		/// 
		/// Timestamp on which the task has been started.
		/// </summary>
		[RestProperty]
		public DateTime? StartedAt { get; protected set; }

		/// <summary>
		/// 2015-10-08 16:52:03 [UTC]
		/// 
		/// Timestamp on which the task has been completed.
		/// </summary>
		[RestProperty]
		public DateTime? CompletedAt { get; protected set; }

		[RestProperty]
		public int Progress { get; protected set; }

		[RestProperty]
		public TaskState State { get; protected set; }

		[RestProperty]
		public EntityRef Source { get; protected set; }

		[RestProperty]
		public Dictionary<string, object> Settings { get; protected set; }
		
		[RestProperty]
		public EntityRef Target { get; protected set; }

		[RestProperty]
		public Dictionary<string, object> Result { get; protected set; }

        #region Constructor(s)

        internal Task()
            : base()
        {
        }

        #endregion    

        #region Public Methods

        /// <summary>
        /// Refresh task from server.
        /// </summary>
        /// <returns>Refreshed task instance.</returns>
        public Task Refresh()
		{
			return client.Get<Task>(path);
		}

        #endregion
    }
}
