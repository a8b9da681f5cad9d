using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    /// <summary>
    /// Two strings are equal when their relative <see cref="LevenshteinDistance"/> is within the allowed distance.
    /// </summary>
    public class LevenshteinStringComparer : IEqualityComparer<string>
    {
        private readonly float distance;

        public LevenshteinStringComparer(float distance)
        {
            this.distance = distance;
        }

        public bool Equals(string x, string y)
        {
            if (x == null || y == null)
                return x == y;
            return LevenshteinDistance.Compute(x, y) <= this.distance;
        }

        // Strings of any length may be near each other: one bucket for all.
        public int GetHashCode(string obj) => 0;
    }
}
