/*
 * Keeps one extension object per native type, built through the type's constructor. Reads run
 * without a lock. Writes happen under the lock and replace the dictionary with a copy that
 * includes the new entry, so a reader never sees a half-changed dictionary.
 */
using Galdezo.Rest.Model;
using System;
using System.Collections.Generic;

namespace Galdezo.Rest {
	public sealed class RestExtensionManager {

		private readonly RestModel model;
		private readonly object locker = new object();

		private Dictionary<Type, object> dict = new Dictionary<Type, object>();

		public RestExtensionManager(RestModel model) {
			this.model = model;
		}

		/// <summary>
		/// The check is repeated inside the lock so that two racing callers build the extension
		/// only once. The first caller's extendable is used, and every later caller receives that
		/// same instance.
		/// </summary>
		internal object GetOrCreateExtension(RestComplexType type, IRestExtendable extends) {

			if (dict.TryGetValue(type.NativeType, out object value))
				return value;

			lock (locker) {
				
				if (dict.TryGetValue(type.NativeType, out value))
					return value;
				else
					return (dict = new Dictionary<Type, object>(dict) {
						{ type.NativeType, value = type.InvokeConstructor(extends) }
					})[type.NativeType];
			}
		}

		public T Get<T>(IRestExtendable extends) where T : class {

			if (dict.TryGetValue(typeof(T), out var value))
				return value as T;

			var t = model.Get(typeof(T), true);

			return GetOrCreateExtension(t as RestComplexType, extends) as T;
		}
	}
}
