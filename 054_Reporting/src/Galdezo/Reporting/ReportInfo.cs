/*
 * Reports the reporting setup's state: status code, address, configured and enabled flags, last
 * and next synchronization times (null when absent) and the last synchronization result.
 */
using System;

namespace Galdezo.Reporting {

	[Galdezo.Rest.RestResource(Type = Galdezo.Rest.RestResourceType.Complex)]
	public class ReportInfo {

		[Galdezo.Rest.RestProperty]
		public ReportInfoStatus Status { get; set; }

		[Galdezo.Rest.RestProperty]
		public string Url { get; set; }

		[Galdezo.Rest.RestProperty]
		public bool Configured { get; set; }

		[Galdezo.Rest.RestProperty]
		public bool Enabled { get; set; }

		[Galdezo.Rest.RestProperty]
		public DateTime? SynchronizedAt { get; set; }

		[Galdezo.Rest.RestProperty]
		public DateTime? SynchronizeAt { get; set; }

		[Galdezo.Rest.RestProperty]
		public string SynchronizeResult { get; set; }

	}

}
