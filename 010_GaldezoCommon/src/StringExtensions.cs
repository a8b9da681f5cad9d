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
    }
}
