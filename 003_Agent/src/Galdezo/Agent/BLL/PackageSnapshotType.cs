/*
 * Snapshot stages with spaced values, from Archived at 0 to Production at 100.
 */
namespace Galdezo.Agent.BLL {
	public enum PackageSnapshotType {
		Archived = 0,
		Development = 25,
		Test = 50,
		Acceptation = 75,
		Production = 100
	}
}
