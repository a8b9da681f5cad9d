using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// Represents a strongly typed collection of query results that can be individually accessed by index.
	/// </summary>
	public sealed class QueryView<T> : ICollection<T> where T : class
	{
		private readonly ObjectResolver resolver;
		private readonly Dictionary<string, Func<string, object, object>> createOverrides = new Dictionary<string, Func<string, object, object>>();
		private readonly Dictionary<string, Func<string, object, object>> sortOverrides = new Dictionary<string, Func<string, object, object>>();

		private QueryFilters filters;
		private List<QuerySort> sort;
		private QuerySortComparer<T> cache;

		private readonly List<T> result;

		private QuerySortComparer<T> Comparer
			=> cache ?? (cache = (sort?.Count > 0 ? new QuerySortComparer<T>(sort, resolver, sortOverrides) : null));

		/// <summary>
		/// Gets or sets the number of items to skip.
		/// </summary>
		public int Skip { get; set; }

		/// <summary>
		/// Gets or sets the number of items to take.
		/// </summary>
		public int Take { get; set; } = int.MaxValue;

		/// <summary>
		/// Gets the number of elements contained in the current <see cref="QueryView{T}"/>.
		/// </summary>
		public int Count => (int)Math.Min((long)Skip + Take, result.Count) - Skip;

		/// <summary>
		/// Gets the number of elements before queries are applied.
		/// </summary>
		public int TotalCount => result.Count;

		/// <summary>
		/// Gets or sets the element at the specified index.
		/// </summary>
		public T this[int index]
		{
			get => result[Skip + index];
			set => throw new InvalidOperationException();
		}

		/// <summary>
		///  Gets a value indicating whether the current <see cref="QueryView{T}"/> is read-only.
		/// </summary>
		public bool IsReadOnly => false;

		/// <summary>
		/// Gets the queries that define criteria of elements to include.
		/// </summary>
		public QueryFilters Filters
		{
			get => filters;
			set => filters = value;
		}

		/// <summary>
		/// Gets or sets the queries that define how sorting of results should be applied.
		/// </summary>
		public IEnumerable<QuerySort> Sorting
		{
			get => sort;

			set
			{
				sort = value.ToList();
				cache = null;
			}
		}

		/// <summary>
		/// Initializes an new instance of the <see cref="QueryView{T}"/> class based on the specified object definition cache.
		/// </summary>
		public QueryView(JsonObjectContract contract) : this(0, contract)
		{
		}

		/// <summary>
		/// Initializes an new instance of the <see cref="QueryView{T}"/> class based on the specified capacity and object definition
		/// cache.
		/// </summary>
		public QueryView(int capacity, JsonObjectContract contract)
		{
			resolver = ObjectResolver.GetOrCreate(typeof(T), contract);
			result = new List<T>(capacity);
		}

		/// <summary>
		/// Tests if the specified item matches this instance's criteria.
		/// </summary>
		public bool Match(T item)
			=> filters?.Match(item, resolver, createOverrides) ?? true;

		/// <summary>
		/// Adds an item to the list based on the current sort modifiers.
		/// <para/>
		/// If <paramref name="item"/> is <see langword="null"/>, the item will be inserted at the end of the list no matter
		/// what the current sorting is.
		/// <para/>
		/// If sorting is <see langword="null"/> or empty, the item will always be inserted at the end of the list.
		/// </summary>
		public void Add(T item)
		{
			if(!Match(item)) return;

			QuerySortComparer<T> comparer = Comparer;

			if(comparer == null)
				this.result.Add(item);
			else
			{
				int index = this.result.BinarySearch(item, comparer);

				if(index < 0) index = ~index;

				this.result.Insert(index, item);
			}
		}

		/// <summary>
		/// Adds a collection of items to this list based on the current sort modifiers.
		/// <para/>
		/// If an item  is <see langword="null"/>, the item will be inserted at the end of the list no matter
		/// what the current sorting is.
		/// <para/>
		/// If sorting is <see langword="null"/> or empty, the items will always be inserted at the end of the list.
		/// </summary>
		public void Add(ICollection<T> items)
		{
			foreach(T item in items)
				Add(item);
		}

		/// <summary>
		/// Adds a query value override to the inner resolver.
		/// <para/>
		/// If <paramref name="func"/> is <see langword="null"/>, the specified <paramref name="field"/> will be removed from the
		/// inner resolver's list of paths and will always resolve to <see langword="null"/>.
		/// </summary>
		/// <param name="field">A query field to override the resolved value for.</param>
		/// <param name="func">A function that is passed a query <paramref name="field"/> and its object instance. This function
		/// must return the overriden value for the specified <paramref name="field"/>.</param>
		public void AddOverride(string field, Func<string, T, object> func)
			=> createOverrides.Add(field, func == null ? null : new Func<string, object, object>((x, y) => func(x, y as T)));

		/// <summary>
		/// Adds a query value override to the inner resolver to be used when sorting.
		/// <para/>
		/// If <paramref name="func"/> is <see langword="null"/>, the specified <paramref name="field"/> will be removed from the
		/// inner resolver's list of paths and will always resolve to <see langword="null"/>.
		/// </summary>
		/// <param name="field">A query field to override the resolved value for.</param>
		/// <param name="func">A function that is passed a query <paramref name="field"/> and its object instance. This function
		/// must return the overriden value for the specified <paramref name="field"/>.</param>
		public void AddSortOverride(string field, Func<string, T, object> func)
		{
			sortOverrides.Add(field, func == null ? null : new Func<string, object, object>((x, y) => func(x, y as T)));
			cache = null;
		}

		/// <summary>
		/// Removes the first occurrence of a specific element from the current <see cref="QueryView{T}"/>.
		/// </summary>
		public bool Remove(T item)
			=> result.Remove(item);

		/// <summary>
		/// Determines whether the current <see cref="QueryView{T}"/> contains a specific element.
		/// </summary>
		public bool Contains(T item)
			=> result.Contains(item);

		/// <summary>
		/// Removes all elements from the current <see cref="QueryView{T}"/>.
		/// </summary>
		public void Clear()
			=> result.Clear();

		/// <summary>
		/// Copies the elements of the current <see cref="QueryView{T}"/> to an array, starting at a specified index.
		/// </summary>
		public void CopyTo(T[] items, int index)
		{
			for(int i = Skip, j = (int)Math.Min((long)Skip + Take, result.Count); i < j; i++)
				items[index++] = result[i];
		}

		/// <summary>
		/// Returns a specialized enumerator over elements within the current <see cref="QueryView{T}"/>.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
			=> new QueryViewEnumerator<T>(Skip, Take, result);

		IEnumerator IEnumerable.GetEnumerator()
			=> new QueryViewEnumerator<T>(Skip, Take, result);
	}
}
