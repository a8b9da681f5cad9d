/*
 * Status codes for ReportInfo.Status, numbered from 0 (Unconfigured) to 5 (Synchronized).
 */
namespace Galdezo.Reporting {
	public enum ReportInfoStatus : int {
		Unconfigured = 0,
		Disabled = 1,
		Configured = 2,
		Warning = 3,
		Failed = 4,
		Synchronized = 5
	}

}
