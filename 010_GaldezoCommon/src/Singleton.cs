/*
 * Provides shared instances for a process: one instance per type T, created lazily, and a keyed
 * cache that holds one TValue per key.
 */
using System;
using System.Collections.Concurrent;

namespace Galdezo.Common {
    public static class Singleton<T> where T : class, new() {
		private static volatile T instance;

		private static readonly object syncRoot = new Object();

		public static T Instance {
			get {
				if (instance == null) {
					lock (syncRoot) {
						// The second check inside the lock stops two threads that both saw null
						// from each creating an instance.
						if (instance == null) {
							instance = new T();
						}
					}
				}
				return instance;
			}
		}
	}

	public static class Singleton<TKey, TValue> where TValue : class {
		private static readonly ConcurrentDictionary<TKey, TValue> instances = new ConcurrentDictionary<TKey, TValue>();

		public static TValue Instance(TKey key, Func<TKey, TValue> create) {
			return instances.GetOrAdd(key, create);
		}

		public static TValue Instance(TKey key, Func<TKey, TValue> create, Func<TKey, TValue, TValue> update) {
			return instances.AddOrUpdate(key, create, update);
		}
	}
}
