using System;

namespace Galdezo.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// The bytes a hexadecimal string spells (two digits a byte), as hashes and keys are written.
        /// </summary>
        public static byte[] ToByteArray(this string hex)
        {
            return Convert.FromHexString(hex);
        }

        /// <summary>The string without its white space characters.</summary>
        public static string RemoveWhitespace(this string value)
        {
            var chars = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
                if (!char.IsWhiteSpace(c))
                    chars.Append(c);
            return chars.ToString();
        }

        /// <summary>
        /// The text cut to at most <paramref name="length"/> characters at a word's end, with an ellipsis when cut.
        /// </summary>
        public static string Excerpt(this string value, int length)
        {
            if (value.Length <= length)
                return value;
            int end = value.LastIndexOf(' ', length - 1);
            return value.Substring(0, end > 0 ? end : length - 1).TrimEnd() + "\u2026";
        }
    }
}
