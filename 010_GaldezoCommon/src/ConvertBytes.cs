using System;

namespace Galdezo.Common
{
    /// <summary>
    /// Hex text to bytes and back, as hashes travel on the wire.
    /// </summary>
    public static class ConvertBytes
    {
        public static byte[] ToByteArray(string hex) => hex == null ? null : Convert.FromHexString(hex);

        public static string FromByteArray(byte[] bytes) => bytes == null ? null : Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
