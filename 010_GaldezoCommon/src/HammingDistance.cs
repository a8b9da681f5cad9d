/*
 * Measures string similarity as the fraction of positions that differ, then uses that score to
 * find dictionary entries whose keys fall within a threshold. Compute drives MatchKey, which keeps
 * the closest key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Common
{
    public static class HammingDistance
    {
        public static float Compute(string s, string t)
        {
            // Strings of unequal length count as completely different, which gives 1.
            if (s.Length != t.Length)
                return 1f;
            int d = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != t[i])
                    d++;
            }
            // For example, "abcd" against "abxd" has one mismatch in four characters, giving 0.25.
            return d / (float)s.Length;
        }

        public static IEnumerable<T> MatchDictionary<T>(this IDictionary<string, T> dictionary, string key, float distance = 0.2f)
        {
            var hammingComparer = new HammingStringComparer(distance);

            return dictionary.Keys
                .Where(x => hammingComparer.Equals(x, key))
                .Select(x => dictionary[x]);
        }

        public static string MatchKey<T>(this IDictionary<string, T> dictionary, string key, float distance, out float foundDistance)
        {
            // Starts far above the 0 to 1 range of Compute, and ties keep the first key found
            // because the comparison is strict.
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

            // Null when the best key is still beyond the threshold or the dictionary has no keys.
            return foundDistance <= distance ? r : null;
        }
    }

}
