/*
 * The top level of the filter tree: an array of filter sets, combined by a set operator.
 */
using System;
using System.Linq.Expressions;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.Config;
using Galdezo.Template;

namespace Galdezo.Server.BLL {
	[RestResource]
	[JsonObject]
	public class ContextFilters {
		/// <summary>
		/// Defaults to empty, so a new instance holds no sets.
		/// </summary>
		[RestProperty(Nullable = false)]
		public ContextFilterSet[] Sets { get; set; } = new ContextFilterSet[] {};

		[RestProperty]
		public FilterSetOperator Operator { get; set; }
	}
}
