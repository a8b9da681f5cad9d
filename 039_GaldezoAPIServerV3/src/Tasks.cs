using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Task, object>>;
using LSort = System.Collections.Generic.IDictionary<System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Task, object>>, bool>;
using LFilter = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Task, bool>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Allows to get information about tasks.
	/// </summary>
	public class Tasks
	{
		private readonly RestClient Client;

		private readonly string Path;

		internal Tasks(RestClient client, string path)
		{
			Client = client;
			Path = path + "tasks";
		}

		/// <summary>
		/// Query information about specified task.
		/// </summary>
		/// <returns>Task.</returns>
		/// <param name="id">Id.</param>
		public Task Get(Guid id)
		{
			return Client.Get<Task>(Path + "/tasks/" + id.ToString());
		}

		/// <summary>
		/// Query information about specified task.
		/// </summary>
		/// <returns>Task.</returns>
		/// <param name="id">Id.</param>
		public Task Get(Guid id, IDictionary<string, object> parameters)
		{
			return Client.Get<Task>(Client.ConstructPath(Path + "/tasks/" + id.ToString(), parameters));
		}

		/// <summary>
		/// Query information about tasks.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<Task> List()
		{
			return Client.List<Task>(Path);
		}

		/// <summary>
		/// Query information about tasks.
		/// </summary>
		/// <returns>The list.</returns>
		public IEnumerable<Task> List(IDictionary<string, object> parameters)
		{
			return Client.List<Task>(Client.ConstructPath(Path, parameters));
		}

		public Task Wait(Guid id)
		{
			Task task = Get(id);

			while (task != null && (task.State == TaskState.Queued || task.State == TaskState.InProgress))
			{
				Thread.Sleep(2000);

				task = Get(id);
			}

			return task;
		}
    }
}
