/*
 * Describes one filter condition, made of a type, an operator and a value, with an optional
 * description and settings, and is exposed as a REST resource and a JSON object.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.Config;
using Galdezo.Template;

namespace Galdezo.Server.BLL {
	[RestResource]
	[JsonObject]
	public class ContextFilterFilter {
		/// <summary>
		/// Type must be given and may not be null.
		/// </summary>
		[RestProperty(Nullable = false, Required = true)]
		public String Type { get; set; }

		[RestProperty]
		public FilterOperator Operator { get; set; }

		[RestProperty]
		public String Value { get; set; }

		[RestProperty]
		[JsonProperty(Ignore = IgnoreCondition.Default)]
		public String Description { get; set; }

		[RestProperty]
		public Dictionary<String, Object> Settings { get; set; }
	}
}
