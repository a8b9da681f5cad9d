/*
 * Outcomes of running a package state, with None as the zero default.
 */
namespace Galdezo.Agent.BLL {
	public enum PackageStateStatus {
		None = 0,
		Executed = 1,
		Continue = 2,
		Failed = 3
	}
}
