using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    /// <summary>
    /// Two strings are equal when their <see cref="HammingDistance"/> is within the allowed distance.
    /// </summary>
    public class HammingStringComparer : IEqualityComparer<string>
    {
        private readonly float distance;

        public HammingStringComparer(float distance)
        {
            this.distance = distance;
        }

        public bool Equals(string x, string y)
        {
            if (x == null || y == null)
                return x == y;
            return HammingDistance.Compute(x, y) <= this.distance;
        }

        // Near strings must land in one bucket: only the length is shared by all of them.
        public int GetHashCode(string obj) => obj?.Length ?? 0;
    }
}
