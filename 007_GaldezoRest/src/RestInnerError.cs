using Galdezo.Json;
using System;


namespace Galdezo.Rest {

	[JsonObject(MemberSerialization = MemberSerialization.Fields)]
	public sealed class RestInnerError {

		[JsonProperty(Name = "trace", Ignore = IgnoreCondition.IfEmpty)]
		public string Trace {
			get;set;
		}

		[JsonProperty(Name= "date", Ignore = IgnoreCondition.IfEmpty)]
		public DateTime? Date {
			get;set;
		}
	}

}
