using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.Rest {
	[JsonObject(MemberSerialization = MemberSerialization.Fields)]
	public class RestError {

		[JsonProperty(Name="code")]
		public string Code {
			get;set;
		}

		[JsonProperty(Name="message")]
		public string Message {
			get;set;
		}

		[JsonProperty(Name= "data", Ignore = IgnoreCondition.IfEmpty)]
		public Dictionary<string, object> Data {
			get;set;
		}
	}

	[JsonObject(MemberSerialization = MemberSerialization.Fields)]
	public sealed class RestPrimaryError : RestError {

		[JsonProperty(Ignore = IgnoreCondition.IfEmpty)]
		public string Target {
			get;set;
		}

		[JsonProperty(Ignore = IgnoreCondition.IfEmpty)]
		public RestInnerError InnerError {
			get;set;
		}

		[JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
		public List<RestError> Details { get; set; } = new List<RestError>();
	}

}
