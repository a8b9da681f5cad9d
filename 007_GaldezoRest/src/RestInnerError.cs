/*
 * Carries extra error details: an optional trace text and an optional date, both marked to be
 * ignored when empty.
 */
using Galdezo.Json;
using System;


namespace Galdezo.Rest {

	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class RestInnerError {

		[JsonProperty(Name = "trace", Ignore = IgnoreCondition.WhenEmpty)]
		public string Trace {
			get;set;
		}

		[JsonProperty(Name= "date", Ignore = IgnoreCondition.WhenEmpty)]
		public DateTime? Date {
			get;set;
		}
	}

}
