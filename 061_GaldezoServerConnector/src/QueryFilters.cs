using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class containing query information.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class QueryFilters : QueryFilterBase
	{
		/// <summary>
		/// Gets or sets the logic operator to use between filters.
		/// </summary>
		[JsonProperty]
		public QueryFilterLogic Logic { get; set; }

		/// <summary>
		/// Gets or sets the filters to apply.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public IEnumerable<QueryFilterBase> Filters { get; set; }

		internal bool Match<T>(T item, ObjectResolver resolver, Dictionary<string, System.Func<string, object, object>> overrides = null)
		{
			bool b = true;

			foreach(QueryFilterBase filter in Filters)
			{
				switch(filter)
				{
					case QueryFilter qf:
						b = qf.Match(resolver.Resolve(item, qf.Property, overrides));
						break;

					case QueryFilters qs:
						b = qs.Match(item, resolver, overrides);
						break;

					default:
						return false;
				}

				if(Logic == QueryFilterLogic.Or && b)
					return true;

				if(Logic == QueryFilterLogic.And && !b)
					return false;
			}

			return b;
		}
	}
}
