/*
 * Two Dictionary helpers: one removes a key and hands back its value, and one writes a value at a
 * slash-separated path, creating nested string-keyed dictionaries along the way. Each created
 * level reuses its parent's key comparer, so a case-insensitive root stays case-insensitive at
 * every depth.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// An absent key returns false, and value is left at default by TryGetValue.
        /// </summary>
        public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, out TValue value)
        {
            if (!dict.TryGetValue(key, out value))
                return false;
            return dict.Remove(key);
        }

        public static void SetValueByPath(this Dictionary<string, object> dict, string path, object value)
        {
            var dictionary = dict ?? throw new ArgumentNullException(nameof(dict));
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path));
            var split = path.Split('/');
            for (var i = 0; i < split.Length - 1; i++)
            {
                // A missing segment or a non-dictionary value in the middle of the path is
                // replaced by a new dictionary, so "a/b" with a = 5 overwrites a.
                if (!dictionary.TryGetValue(split[i], out var tmp) || !(tmp is Dictionary<string, object> dictValue))
                    dictionary[split[i]] = tmp = new Dictionary<string, object>(dictionary.Comparer);
                dictionary = (Dictionary<string, object>)tmp;
            }
            dictionary[split[split.Length - 1]] = value;
        }
    }
}
