/*
 * Provides an ambient stack of cache settings that follows the async flow. Each new scope becomes
 * Current when it is constructed and restores its parent on Dispose, so scopes must be disposed in
 * reverse order of creation, typically with using. The static Process overloads replace Default
 * behavior and access with the Current scope's values, or with Off when there is no scope. Get
 * memoizes fetch results in a per-scope dictionary keyed by string.
 */
#pragma warning disable RCS1194 // Implement exception constructors.

using Galdezo.Cache;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Galdezo.DAL
{
	public sealed class CacheScope : IDisposable
	{
		private static readonly AsyncLocal<CacheScope> _scope = new AsyncLocal<CacheScope>();

		private readonly CacheScope Parent;

		private readonly Dictionary<String, CacheEntry> Locality;

		private readonly CacheBehavior _behavior;
		private readonly CacheAccess _access;
		private readonly QueryOptions _queryOptions;

		public CacheBehavior Behavior => _behavior;
		public CacheAccess Access => _access;
		public QueryOptions QueryOptions => _queryOptions;

		public static CacheScope Current => _scope.Value;

		////

		public CacheScope(CacheBehavior behavior = CacheBehavior.Off, CacheAccess access = CacheAccess.Off, QueryOptions queryOptions = QueryOptions.None)
			: this(false, behavior, access, queryOptions)
		{ }
		public CacheScope(Boolean inherit, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default, QueryOptions queryOptions = QueryOptions.None)
		{
			// The current scope is captured as the parent before this one installs itself, so
			// Dispose can restore it.
			Parent = _scope.Value;
			_scope.Value = this;

			if (inherit && (Parent != null))
			{
				// Inheriting scopes share the parent's dictionary instance, so entries cached
				// through either scope are visible to both.
				Locality = Parent.Locality;

				_behavior = behavior != CacheBehavior.Default ? behavior : Parent._behavior;
				_access = access != CacheAccess.Default ? access : Parent._access;
				// CacheOnly is stripped in both branches, so no scope ever carries it in its query
				// options.
				_queryOptions = queryOptions & ~QueryOptions.CacheOnly;
			}
			else
			{
				Locality = new Dictionary<String, CacheEntry>(8);

				_behavior = behavior != CacheBehavior.Default ? behavior : CacheBehavior.Off;
				_access = access != CacheAccess.Default ? access : CacheAccess.Off;
				_queryOptions = queryOptions & ~QueryOptions.CacheOnly;
			}
		}

		////

		public static void Process(ref CacheBehavior behavior)
		{
			if (behavior == CacheBehavior.Default) behavior = _scope.Value?._behavior ?? CacheBehavior.Off;
		}
		public static void Process(ref CacheBehavior behavior, out QueryOptions queryOptions)
		{
			if (behavior == CacheBehavior.Default) behavior = _scope.Value?._behavior ?? CacheBehavior.Off;
			queryOptions = _scope.Value?._queryOptions ?? QueryOptions.None;
		}
		/// <summary>
		/// Unlike the other overloads, this one ignores the ambient scope and falls back to the
		/// given default.
		/// </summary>
		public static void Process(ref CacheBehavior behavior, CacheBehavior @default)
		{
			if (behavior == CacheBehavior.Default) behavior = @default;
		}

		public static void Process(ref CacheBehavior behavior, ref CacheAccess access)
		{
			if (behavior == CacheBehavior.Default) behavior = _scope.Value?._behavior ?? CacheBehavior.Off;
			if (access == CacheAccess.Default) access = _scope.Value?._access ?? CacheAccess.Off;
		}
		public static void Process(ref CacheBehavior behavior, ref CacheAccess access, out QueryOptions queryOptions)
		{
			if (behavior == CacheBehavior.Default) behavior = _scope.Value?._behavior ?? CacheBehavior.Off;
			if (access == CacheAccess.Default) access = _scope.Value?._access ?? CacheAccess.Off;
			queryOptions = _scope.Value?._queryOptions ?? QueryOptions.None;
		}

		public static void Process(out QueryOptions queryOptions)
			=> queryOptions = _scope.Value?._queryOptions ?? QueryOptions.None;

		////

		public T Get<T>(String key, ref CacheBehavior behavior, Func<T> fetch)
		{
			// Off bypasses the dictionary entirely, so nothing is read or stored.
			if (behavior == CacheBehavior.Off) return fetch();

			var current = Locality;
			// A stored entry is reused only when the requested behavior is at least the one it was
			// stored with, compared by enum value; otherwise the fetch result replaces it. The
			// cast throws if the same key was cached with an incompatible type.
			if (current.TryGetValue(key, out var value) && (behavior >= value.behavior)) return (T)value._data;

			var data = fetch();
			current[key] = new CacheEntry(data, behavior);
			return data;
		}
		public void Flush() => Locality.Clear();

		public Boolean Flush(String key) => Locality.Remove(key);

		////

		private readonly struct CacheEntry
		{
			internal readonly Object _data;
			internal readonly CacheBehavior behavior;

			internal CacheEntry(Object data, CacheBehavior behavior)
			{
				_data = data;
				this.behavior = behavior;
			}
		}

		/// <summary>
		/// Restores the parent whether or not this scope is still Current.
		/// </summary>
		public void Dispose() => _scope.Value = Parent;
	}
}
