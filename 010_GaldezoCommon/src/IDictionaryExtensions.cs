/*
 * Reads, writes and removes values in nested string-keyed dictionaries through slash-separated
 * paths, and converts what it reads to the requested type. The Get methods wrap the Try methods
 * and fall back to a default, and every read ends in TryCast. Unlike SetValueByPath, SetPath and
 * RemovePath never create intermediate levels; they return false when the path cannot be walked.
 * Merge builds a new dictionary and MergeInto changes the target in place, and in both the source
 * value wins on a duplicate key.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    public static class IDictionaryExtensions
    {
        /// <summary>
        /// Strings become enums by name and Guids by parsing. Anything else goes through a plain
        /// cast, and a failed cast gives false with default. The cast does not convert values, so a
        /// boxed int read as long fails.
        /// </summary>
        private static bool TryCast<T>(object a, out T value)
        {
            if (typeof(T).IsEnum && a is string s)
            {
                value = (T)Enum.Parse(typeof(T), s);
                return true;
            }
            if (typeof(T) == typeof(Guid) && a is string s2)
            {
                value = (T)(object)Guid.Parse(s2);
                return true;
            }
            try
            {
                value = (T)a;
                return true;
            }
            catch
            {
                value = default(T);
                return false;
            }
        }

        public static T GetPath<T>(this IDictionary<string, object> dictionary, string path)
        {
            return GetPath<T>(dictionary, path, default(T));
        }

        public static T GetPath<T>(this IDictionary<string, object> dictionary, string path, T defaultValue)
        {
            return TryGetPath(dictionary, path, out T item) ? item : defaultValue;
        }

        public static bool TryGetPath<T>(this IDictionary<string, object> dictionary, string path, out T item)
        {
            // The walk starts at the root, and each segment must find a dictionary that holds that
            // key.
            var obj = (object)(dictionary ?? throw new ArgumentNullException(nameof(dictionary)));
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path));
            foreach (var key in path.Split('/'))
            {
                // When a non-dictionary value sits mid-path, the as-cast gives null, so the ?.
                // result is null rather than true and the read fails. For example, "a/b" fails
                // when a is 5.
                if ((obj as IDictionary<string, object>)?.TryGetValue(key, out obj) != true)
                {
                    item = default(T);
                    return false;
                }
            }

            return TryCast(obj, out item);
        }

        public static T GetValue<T>(this IDictionary<string, object> dictionary, string key)
        {
            return GetValue(dictionary, key, default(T));
        }

        public static T GetValue<T>(this IDictionary<string, object> dictionary, string key, T defaultValue)
        {
            return TryGetValue(dictionary, key, out T item) ? item : defaultValue;
        }

        public static bool TryGetValue<T>(this IDictionary<string, object> dictionary, string key, out T item)
        {
            // Unlike the path readers, a null dictionary returns false here instead of throwing.
            if (dictionary == null || !dictionary.TryGetValue(key, out var obj))
            {
                item = default(T);
                return false;
            }
            return TryCast(obj, out item);
        }

        public static bool SetPath(this IDictionary<string, object> dictionary, string path, object value)
        {
            var obj = (object)(dictionary ?? throw new ArgumentNullException(nameof(dictionary)));
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path));
            var keys = path.Split('/');
            for (var i = 0; i < keys.Length - 1; i++)
            {
                // For a non-dictionary value the ?. result is null, not false, so the loop carries
                // on with it unchanged, and the is-check below then returns false.
                if ((obj as IDictionary<string, object>)?.TryGetValue(keys[i], out obj) == false)
                    return false;
            }

            if (!(obj is IDictionary<string, object> d))
                return false;
            d[keys[keys.Length - 1]] = value;
            return true;
        }

        public static bool RemovePath(this IDictionary<string, object> dictionary, string path)
        {
            var obj = (object)(dictionary ?? throw new ArgumentNullException(nameof(dictionary)));
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path));
            var keys = path.Split('/');
            for (var i = 0; i < keys.Length - 1; i++)
            {
                if ((obj as IDictionary<string, object>)?.TryGetValue(keys[i], out obj) == false)
                    return false;
            }

            if (!(obj is IDictionary<string, object> d))
                return false;
            // Returns true even when the final key was absent; only a path that cannot be walked
            // gives false.
            d.Remove(keys[keys.Length - 1]);
            return true;
        }

        public static IDictionary<TKey, TValue> Merge<TKey, TValue>(this IDictionary<TKey, TValue> dict, IDictionary<TKey, TValue> source)
        {
            // Copies into a new dictionary, so dict itself is not modified.
            var dictionary = new Dictionary<TKey, TValue>(dict);
            foreach (var keyValuePair in source)
                dictionary[keyValuePair.Key] = keyValuePair.Value;
            return dictionary;
        }

        public static void MergeInto<TKey, TValue>(this IDictionary<TKey, TValue> dict, IDictionary<TKey, TValue> source)
        {
            foreach (var keyValuePair in source)
                dict[keyValuePair.Key] = keyValuePair.Value;
        }
    }
}
