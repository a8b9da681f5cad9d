/*
 * Carries one report's identifier, kind, address, page, access token with expiry, and named filter
 * values; the attributes expose the class as a complex REST resource with each property included.
 */
using System;

namespace Galdezo.Reporting {

	[Galdezo.Rest.RestResource(Type = Galdezo.Rest.RestResourceType.Complex)]
	public class ReportDetails {

		[Galdezo.Rest.RestProperty]
		public string ID { get; set; }

        /// <summary>
        /// Starts as PowerBI, not the zero value External.
        /// </summary>
        [Galdezo.Rest.RestProperty]
        public ReportType Type { get; set; } = ReportType.PowerBI;

        [Galdezo.Rest.RestProperty]
		public string Url { get; set; }
        
        [Galdezo.Rest.RestProperty]
		public string PageName { get; set; }

        [Galdezo.Rest.RestProperty]
		public string AccessToken { get; set; }

        [Galdezo.Rest.RestProperty]
		public DateTime Expires { get; set; }

        [Galdezo.Rest.RestProperty]
		public System.Collections.Generic.Dictionary<string, object> Filter { get; set; }

    }

}
