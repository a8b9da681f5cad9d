/*
 * RPC contracts toward the primary server in three parts: ping and information exchange, pushing
 * batches of events, and a task queue whose tasks are queried by type, fetched by id and updated.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.ServerAgent.V1;
using Task = Galdezo.API.ServerAgent.V1.Task;

namespace Galdezo.Agent.Rpc {
	public interface IPrimaryServer {
		string Ping(string echo);
		ServerInformation UpdateInfo(AgentInformation info);
	}

	public interface IPrimaryServerEvents {
		int Push(Event[] events);
	}

	public interface IPrimaryServerTasks {
		int Reset();
		Task Query(ICollection<string> types);
		Task Get(Guid id);
		/// <summary>
		/// The result argument defaults to null, so callers may send only state and progress.
		/// </summary>
		int Update(Guid id, int state, int progress, Dictionary<string, object> result = null);
	}
}
