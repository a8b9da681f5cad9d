using System;

namespace Galdezo.Common
{
    /// <summary>
    /// An inclusive range of versions written "min-max", each side a full or partial version ("10.0-10.2"):
    /// CompareTo gives 0 inside the range, a negative value below it and a positive value above it.
    /// </summary>
    public sealed class VersionRange
    {
        private readonly string minimum;
        private readonly string maximum;

        private VersionRange(string minimum, string maximum)
        {
            this.minimum = minimum;
            this.maximum = maximum;
        }

        public static bool TryParse(string text, out VersionRange range)
        {
            range = null;
            string[] bounds = text?.Split('-');

            if (bounds == null || bounds.Length != 2 || !IsPartialVersion(bounds[0]) || !IsPartialVersion(bounds[1]))
                return false;

            range = new VersionRange(bounds[0].Trim(), bounds[1].Trim());
            return true;
        }

        /// <summary>
        /// The leading version components both ends share ("10.0-10.2" gives "10"): what a client that
        /// knows single versions only is told; empty when the ends share none.
        /// </summary>
        public string CommonBase
        {
            get
            {
                string[] low = minimum.Split('.');
                string[] high = maximum.Split('.');
                int count = 0;

                while (count < low.Length && count < high.Length && int.Parse(low[count]) == int.Parse(high[count]))
                    count++;

                return string.Join(".", low, 0, count);
            }
        }

        public int CompareTo(Version version)
        {
            if (version.CompareToPartial(minimum) < 0)
                return -1;

            return version.CompareToPartial(maximum) > 0 ? 1 : 0;
        }

        public int CompareTo(string version)
        {
            return CompareTo(Version.Parse(version));
        }

        private static bool IsPartialVersion(string text)
        {
            string[] parts = text.Trim().Split('.');

            if (parts.Length > 4)
                return false;

            foreach (string part in parts)
                if (!int.TryParse(part, out int number) || number < 0)
                    return false;

            return true;
        }
    }

    public static class VersionExtensions
    {
        /// <summary>
        /// Compares the version with a partial one ("10", "10.0", ...) on the components the partial one names.
        /// </summary>
        public static int CompareToPartial(this Version version, string partial)
        {
            string[] parts = partial.Trim().Split('.');
            int[] components = { version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0) };

            for (int i = 0; i < parts.Length && i < components.Length; i++)
            {
                int result = components[i].CompareTo(int.Parse(parts[i]));
                if (result != 0)
                    return result;
            }

            return 0;
        }
    }
}
