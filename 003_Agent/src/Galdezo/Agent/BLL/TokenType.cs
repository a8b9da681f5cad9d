/*
 * Token kinds with fixed values that are not contiguous; other numbers have no named member.
 */
namespace Galdezo.Agent.BLL {
	public enum TokenType {
		Workspace=1,
		Refresh=4,
		System=6,
		DeviceRegistration=12,
		TrustedProgram=100
	}
}
