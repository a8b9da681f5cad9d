/*
 * Lifecycle states of a task, numbered from Queued at 0 to Suspended at 5.
 */
namespace Galdezo.Agent.BLL {
	public enum TaskState {
		Queued = 0,
		InProgress = 1,
		Success = 2,
		Failed = 3,
		Cancelled = 4,
		Suspended = 5
	}
}
