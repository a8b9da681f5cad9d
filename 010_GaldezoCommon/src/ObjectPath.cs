using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Galdezo.Common
{
    /// <summary>
    /// Edits trees of dictionaries (<see cref="IDictionary{TKey,TValue}"/> of string to object) and
    /// lists by path. A path names the keys from the root separated by ':' (as PlistBuddy does, so keys
    /// may hold dots); a segment that is a number indexes a list. A <see cref="Filter"/> selects the
    /// existing values an edit applies to: the value at the path, or the elements of a list there.
    /// </summary>
    public static class ObjectPath
    {
        public enum SetBehavior
        {
            /// <summary>Set the value at the path (with a filter: only where the current value matches).</summary>
            Overwrite,
            /// <summary>Add the value to the list at the path (created when missing); with a filter only when no element matches.</summary>
            Append,
            /// <summary>Take elements equal to the value (and matching the filter) out of the list at the path.</summary>
            Remove
        }

        public enum FilterValueOperator
        {
            Equal,
            NotEqual
        }

        public abstract class Filter
        {
            public abstract bool Matches(object value);
        }

        /// <summary>Matches values equal (or not equal) to <see cref="Value"/>, compared as invariant text.</summary>
        public sealed class FilterValue : Filter
        {
            public FilterValueOperator Operator { get; init; }

            public object Value { get; init; }

            public override bool Matches(object value) => AreEqual(value, Value) == (Operator == FilterValueOperator.Equal);
        }

        public static void SetOPath(this IDictionary<string, object> root, string path, object value, SetBehavior behavior, Filter filter = null)
        {
            var (container, key) = Walk(root, path, behavior != SetBehavior.Remove);
            if (container == null)
                return;

            var current = Get(container, key);
            switch (behavior)
            {
                case SetBehavior.Overwrite:
                    if (filter != null && current is IList list)
                    {
                        for (int i = 0; i < list.Count; i++)
                            if (filter.Matches(list[i]))
                                list[i] = value;
                    }
                    else if (filter == null || filter.Matches(current))
                        Set(container, key, value);
                    break;
                case SetBehavior.Append:
                    if (current is not IList target)
                        Set(container, key, target = current == null ? new List<object>() : new List<object> { current });
                    foreach (var element in target)
                        if (filter != null && filter.Matches(element))
                            return;
                    target.Add(value);
                    break;
                case SetBehavior.Remove:
                    if (current is IList items)
                        for (int i = items.Count - 1; i >= 0; i--)
                            if (AreEqual(items[i], value) && (filter == null || filter.Matches(items[i])))
                                items.RemoveAt(i);
                    break;
            }
        }

        /// <summary>Removes the value at the path; with a filter, the matching elements of a list there or the value if it matches.</summary>
        public static void RemoveOPath(this IDictionary<string, object> root, string path, Filter filter = null)
        {
            var (container, key) = Walk(root, path, false);
            if (container == null)
                return;

            var current = Get(container, key);
            if (filter != null && current is IList list)
            {
                for (int i = list.Count - 1; i >= 0; i--)
                    if (filter.Matches(list[i]))
                        list.RemoveAt(i);
                return;
            }
            if (filter != null && !filter.Matches(current))
                return;

            if (container is IDictionary<string, object> dictionary)
                dictionary.Remove(key);
            else if (container is IList items && int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index < items.Count)
                items.RemoveAt(index);
        }

        private static (object container, string key) Walk(IDictionary<string, object> root, string path, bool create)
        {
            var segments = path.Split(':', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
                throw new ArgumentException("The path names no key.", nameof(path));

            object container = root;
            for (int i = 0; i < segments.Length - 1; i++)
            {
                var next = Get(container, segments[i]);
                if (next is not IDictionary<string, object> && next is not IList)
                {
                    if (!create)
                        return (null, null);
                    next = new Dictionary<string, object>();
                    Set(container, segments[i], next);
                }
                container = next;
            }
            return (container, segments[^1]);
        }

        private static object Get(object container, string key)
        {
            if (container is IDictionary<string, object> dictionary)
                return dictionary.TryGetValue(key, out var value) ? value : null;
            if (container is IList list && int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index < list.Count)
                return list[index];
            return null;
        }

        private static void Set(object container, string key, object value)
        {
            if (container is IDictionary<string, object> dictionary)
                dictionary[key] = value;
            else if (container is IList list && int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            {
                if (index < list.Count)
                    list[index] = value;
                else
                    list.Add(value);
            }
        }

        private static bool AreEqual(object left, object right)
        {
            if (left == null || right == null)
                return left == null && right == null;
            return string.Equals(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }
    }
}
