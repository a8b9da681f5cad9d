/*
 * Defines the JSON shape of an error. RestError carries a code, a message and an optional data
 * map, and RestPrimaryError adds a target, an inner error and a list of nested errors. With OptIn
 * serialization, only members marked JsonProperty are written.
 */
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.Rest {
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class RestError {

		[JsonProperty(Name="code")]
		public string Code {
			get;set;
		}

		[JsonProperty(Name="message")]
		public string Message {
			get;set;
		}

		[JsonProperty(Name= "data", Ignore = IgnoreCondition.WhenEmpty)]
		public Dictionary<string, object> Data {
			get;set;
		}
	}

	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class RestPrimaryError : RestError {

		[JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
		public string Target {
			get;set;
		}

		[JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
		public RestInnerError InnerError {
			get;set;
		}

		/// <summary>
		/// The list starts out empty, so callers can add details without checking for null first.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
		public List<RestError> Details { get; set; } = new List<RestError>();
	}

}
