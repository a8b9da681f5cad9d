using System;

namespace Galdezo.Common
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Returns a copy of count elements of the array, starting at offset.
        /// </summary>
        public static T[] Segment<T>(this T[] array, int offset, int count)
        {
            var result = new T[count];
            Array.Copy(array, offset, result, 0, count);
            return result;
        }

        /// <summary>
        /// True when both arrays hold the same elements in the same order (or both are null).
        /// </summary>
        public static bool FastEquals(this byte[] array, byte[] other)
        {
            if (array == null || other == null)
            {
                return array == other;
            }
            return array.AsSpan().SequenceEqual(other);
        }
    }
}
