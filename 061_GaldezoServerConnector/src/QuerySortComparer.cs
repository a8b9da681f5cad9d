using System;
using System.Collections.Generic;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class to filter and sort data sets.
	/// </summary>
	public sealed class QuerySortComparer<T> : IComparer<T>
	{
		private readonly ObjectResolver resolver;
		private readonly ICollection<QuerySort> sort;
		private readonly Dictionary<string, Func<string, object, object>> overrides;

		internal QuerySortComparer(ICollection<QuerySort> sort, ObjectResolver resolver)
		{
			this.resolver = resolver;
			this.sort = sort;
		}

		internal QuerySortComparer(ICollection<QuerySort> sort, ObjectResolver resolver, Dictionary<string, Func<string, object, object>> overrides) : this(sort, resolver)
			=> (this.overrides) = (overrides);

		/// <summary>
		/// Compares the two specified instances of type <typeparamref name="T"/>, using the <see cref="QuerySort"/> in the
		/// current <see cref="QuerySortComparer{T}"/>.
		/// </summary>
		public int Compare(T x, T y)
		{
			int result = 0;

			foreach(QuerySort s in sort)
			{
				string property = s.Property;
				bool asc = s.Direction == QuerySortDirection.Ascending;

				object xv = resolver.Resolve(asc ? x : y, property, overrides), yv = resolver.Resolve(asc ? y : x, property, overrides);

				if(xv == null)
					result = yv != null ? -1 : 0;
				else if(yv == null)
					result = 1;
				else
				{
					if(xv.GetType() == typeof(string))
						result = StringComparer.OrdinalIgnoreCase.Compare(xv, yv);
					else if(xv is IComparable xc)
						result = xc.CompareTo(yv);
				}

				if(result != 0)
					break;
			}

			return result;
		}
	}
}
