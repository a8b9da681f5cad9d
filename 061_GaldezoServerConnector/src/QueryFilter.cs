using System;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class containing query information.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class QueryFilter : QueryFilterBase
	{
		private string value;
		private string unescapedValue;

		/// <summary>
		/// Gets or sets the name of the property to query.
		/// </summary>
		[JsonProperty]
		public string Property { get; set; }

		/// <summary>
		/// Gets or sets the filter operator to apply.
		/// </summary>
		[JsonProperty]
		public QueryFilterOperator Operator { get; set; }

		/// <summary>
		/// Gets or sets the filter value to compare the value of the property to.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public string Value
		{
			get => value;

			set
			{
				this.value = value;
				unescapedValue = null;
			}
		}

		/// <summary>
		/// Gets the filter value with [opening brackets][closing brackets][[brackets]] stripped.
		/// </summary>
		public string UnescapedValue
			=> unescapedValue ?? (unescapedValue = Value?.StartsWith("[") == true && Value.EndsWith("]")
													? Value.Substring(1, Value.Length - 2)
													: string.Empty);

		/// <summary>
		/// Tests whether the specified value matches these filter criteria.
		/// </summary>
		public bool Match(object value)
		{
			Type type = value?.GetType();

			if(type == typeof(bool))
			{
				bool x = string.Equals(UnescapedValue, bool.TrueString, StringComparison.OrdinalIgnoreCase);

				switch(Operator)
				{
					case QueryFilterOperator.Equal:
						return x == (bool)value;

					case QueryFilterOperator.NotEqual:
						return x != (bool)value;

					default: return false;
				}
			}
			else if((type?.IsPrimitive ?? false) || (type?.IsEnum ?? false))
			{
				int x;

				try
				{
					x = Convert.ToInt32(UnescapedValue);
				}
				catch { return Operator == QueryFilterOperator.Equal; }

				switch(Operator)
				{
					case QueryFilterOperator.Equal:
						return x == Convert.ToInt32(value);

					case QueryFilterOperator.NotEqual:
						return x != Convert.ToInt32(value);

					default: return false;
				}
			}
			else if(type == typeof(DateTime))
			{
				DateTime x = DateTime.Parse(UnescapedValue), y = (DateTime)value;

				switch(Operator)
				{
					case QueryFilterOperator.Equal:
						return x == y;

					case QueryFilterOperator.NotEqual:
						return x != y;

					case QueryFilterOperator.GreaterThan:
						return y > x;

					case QueryFilterOperator.GreaterThanOrEqual:
						return y >= x;

					case QueryFilterOperator.LessThan:
						return y < x;

					case QueryFilterOperator.LessThanOrEqual:
						return y <= x;

					default: return false;
				}
			}

			string s = value?.ToString() ?? string.Empty;

			switch(Operator)
			{
				case QueryFilterOperator.Equal:
					return string.Equals(s, UnescapedValue, StringComparison.OrdinalIgnoreCase);

				case QueryFilterOperator.NotEqual:
					return !string.Equals(s, UnescapedValue, StringComparison.OrdinalIgnoreCase);

				case QueryFilterOperator.StartsWith:
					return s.StartsWith(UnescapedValue, StringComparison.OrdinalIgnoreCase);

				case QueryFilterOperator.EndsWith:
					return s.EndsWith(UnescapedValue, StringComparison.OrdinalIgnoreCase);

				case QueryFilterOperator.Contains:
					return s.IndexOf(UnescapedValue, StringComparison.OrdinalIgnoreCase) != -1;

				case QueryFilterOperator.NotContains:
					return s.IndexOf(UnescapedValue, StringComparison.OrdinalIgnoreCase) == -1;

				default: return false;
			}
		}
	}
}
