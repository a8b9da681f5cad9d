/*
 * Lists the outcome levels that an agent event can carry.
 */
namespace Galdezo.Agent.BLL {
	public enum EventStatus {
		Success,
		Failed,
		Denied,
		Information,
		Warning,
	}
}
