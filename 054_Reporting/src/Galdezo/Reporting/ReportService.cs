/*
 * Base for reporting-service clients: all instances share one base Uri and a RestModel built from
 * this assembly. Each method puts its arguments under decoded keys and calls the inherited Action
 * or Get with a decoded endpoint name.
 */
using System;

namespace Galdezo.Reporting {

	public abstract class ReportService : Galdezo.Rest.RestClient {

		private static readonly System.Uri uri = new System.Uri(StringDecoder.Decode("", 62812));
		private static readonly Galdezo.Rest.Model.RestModel model = new Galdezo.Rest.Model.RestModel(typeof(ReportService).Assembly);

		protected ReportService() : base(model, uri) {
		}

		public ReportInfo Configure(string url, string accessToken) {
			// A null url throws NullReferenceException at url.ToString() before anything is sent;
			// accessToken is passed as given.
			return Action<ReportInfo>(StringDecoder.Decode("", 59248), new System.Collections.Generic.Dictionary<string, object>() { [StringDecoder.Decode("", 62298)] = url.ToString(), [StringDecoder.Decode("", 61815)] = accessToken });
		}

		public ReportInfo Status() {
			return Get<ReportInfo>(StringDecoder.Decode("", 59130));
		}

		public ReportDetails Get(string name, ReportType type) {
			// The data entry is still added to the request, holding null.
			return Get(name, type, null);
		}

		public ReportDetails Get(string name, ReportType type, System.Collections.Generic.Dictionary<string, object> data) {
			return Action<ReportDetails>(StringDecoder.Decode("", 58222), new System.Collections.Generic.Dictionary<string, object>() { [StringDecoder.Decode("", 59972)] = name, [StringDecoder.Decode("", 59758)] = type, [StringDecoder.Decode("", 61375)] = data });
		}

		public void Test() {
			Action(StringDecoder.Decode("", 62454), new System.Collections.Generic.Dictionary<string, object>());
		}

	}

}
