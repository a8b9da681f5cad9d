/*
 * Execution decisions for a package state, with Unknown as the zero default.
 */
namespace Galdezo.Agent.BLL {
	public enum PackageStateExecute {
		Unknown = 0,
		Blocked = 1,
		Execute = 2,
		Skip = 3
	}
}
