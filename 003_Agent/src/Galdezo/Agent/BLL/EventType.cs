/*
 * Lists the kinds of agent events, each with a fixed number.
 */
namespace Galdezo.Agent.BLL {
	public enum EventType {
		UserLogin,
		/// <summary>
		/// Numbering jumps here, so no member has the value 1; UserLogoff becomes 6.
		/// </summary>
		DistributePackage=2,
		LaunchPackage,
		InstallPackage,
		UninstallPackage,
		UserLogoff,
		RepairPackage=8,
		InstallDeployment
	}
}
