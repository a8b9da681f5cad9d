using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    /// <summary>
    /// Compares a new list with an old one by an equality of the caller's choice.
    /// </summary>
    public sealed class ListDifferences<T>
    {
        /// <summary>
        /// The items of the new list that the old one does not hold.
        /// </summary>
        public List<T> Added { get; } = new List<T>();

        public ListDifferences(IEnumerable<T> current, IEnumerable<T> previous, Func<T, T, bool> equals)
        {
            var old = new List<T>(previous);
            foreach (var item in current)
            {
                if (!old.Exists(o => equals(item, o)))
                    Added.Add(item);
            }
        }
    }
}
