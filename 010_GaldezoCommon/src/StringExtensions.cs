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
    }
}
