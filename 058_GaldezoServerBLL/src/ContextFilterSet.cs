/*
 * Groups filter conditions into one set, which a ContextFilters holds.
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
	public class ContextFilterSet {
		/// <summary>
		/// Defaults to an empty array rather than null.
		/// </summary>
		[RestProperty(Nullable = false)]
		public ContextFilterFilter[] Filters { get; set; } = new ContextFilterFilter[] {};
	}
}
