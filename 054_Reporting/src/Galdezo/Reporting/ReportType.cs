/*
 * Report kinds: External is the zero value, PowerBI is 1.
 */
namespace Galdezo.Reporting {
	public enum ReportType : int {
		External = 0,
		PowerBI = 1
	}
	
}
