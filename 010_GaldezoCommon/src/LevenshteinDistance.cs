/*
 * Measures string similarity by edit distance through a full dynamic-programming table, scaled by
 * the first string's length, and uses it to find dictionary keys within a threshold. MatchKey
 * passes each candidate key as the first string, so the score is relative to that key's length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Common
{
    public static class LevenshteinDistance
    {
        public static float Compute(string s, string t)
        {
            int n = s.Length;
            int m = t.Length;
            var d = new int[n + 1, m + 1];

            // Step 1
            if (n == 0)
                return m;

            if (m == 0)
                return n;

            // Step 2
            for (int i = 0; i <= n; d[i, 0] = i++) { }
            // Row and column zero hold the cost of deleting or inserting that many characters.
            for (int j = 0; j <= m; d[0, j] = j++) { }

            // Step 3
            for (int i = 1; i <= n; i++)
            {
                //Step 4
                for (int j = 1; j <= m; j++)
                {
                    // Step 5
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;

                    // Step 6
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }
            // Step 7
            return d[n, m] / (float)n;
        }

        public static IEnumerable<T> MatchDictionary<T>(this IDictionary<string, T> dictionary, string key, float distance = 0.2f)
        {
            var hammingComparer = new LevenshteinStringComparer(distance);

            return dictionary.Keys
                .Where(x => hammingComparer.Equals(x, key))
                .Select(x => dictionary[x]);
        }

        public static string MatchKey<T>(this IDictionary<string, T> dictionary, string key, float distance, out float foundDistance)
        {
            // Starts above any ratio, and ties keep the first key because the comparison is
            // strict.
            foundDistance = int.MaxValue;
            string r = null;
            foreach (string t in dictionary.Keys)
            {
                float d = Compute(t, key);
                if (!(d < foundDistance))
                    continue;
                foundDistance = d;
                r = t;
            }

            return foundDistance <= distance ? r : null;
        }
    }

}
