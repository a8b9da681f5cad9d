/*
 * Replaces the first occurrence of an item in a list with another item, and can append the new
 * item when the old one is absent.
 */
using System.Collections.Generic;

namespace Galdezo.Common
{
    public static class ListExtensions
    {
        public static bool Replace<T>(this IList<T> list, T replace, T with)
        {
            var indexOf = list.IndexOf(replace);
            if (indexOf < 0)
                return false;
            list[indexOf] = with;
            return true;
        }

        public static int AddOrReplace<T>(this IList<T> list, T replace, T with)
        {
            var indexOf = list.IndexOf(replace);
            if (indexOf >= 0)
                list[indexOf] = with;
            else
                list.Add(with);
            // Returns the replaced index, or the negative IndexOf result when the item was
            // appended.
            return indexOf;
        }
    }
}
