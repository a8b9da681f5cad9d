/*
 * Defines the parts of a view's configuration exposed through REST and JSON: columns by ID, one
 * sort with a direction, and a filter group. A ViewFilters group combines its filters using Logic,
 * and because each ViewFilter can hold its own Filters array, conditions can nest into a tree.
 */
using Galdezo.Json;
using Galdezo.Rest;
using System;

namespace Galdezo.Server.BLL
{
	[JsonObject(MemberSerialization.OptIn)]
	[RestResource()]
	public class ViewColumn
	{
		[RestProperty(Required = true, Nullable = false)]
		public string ID { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	[RestResource()]
	public class ViewSort
	{
		[RestProperty(Required = true, Nullable = false)]
		public string ID { get; set; }

		[RestProperty(Required = false, Nullable = false)]
		public string Direction { get; set; } = "ASC";
	}

	[JsonObject(MemberSerialization.OptIn)]
	[RestResource()]
	public class ViewFilter
	{
		[RestProperty(Required = false, Nullable = false)]
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string ID { get; set; }

		[RestProperty(Required = false, Nullable = false)]
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string Operator { get; set; }

		[RestProperty()]
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string Value { get; set; }

		[RestProperty(Required = false, Nullable = false)]
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string Logic { get; set; }

		[RestProperty(Required = false, Nullable = false)]
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public ViewFilter[] Filters { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	[RestResource()]
	public class ViewFilters
	{
		[RestProperty(Required = false, Nullable = false)]
		public string Logic { get; set; } = "and";

		[RestProperty(Required = false, Nullable = false)]
		public ViewFilter[] Filters { get; set; } = new ViewFilter[] {};
	}
}
