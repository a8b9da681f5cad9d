/*
 * Converts between bytes and the URL-safe Base64 alphabet used for token segments. '-' and '_'
 * replace '+' and '/', and trailing '=' padding is dropped on encode and restored on decode; null
 * passes through as null both ways.
 */
using System;
using System.Text;

namespace Galdezo.Jwt
{
    public static class Base64Url
    {
        public static string Encode(string input)
        {
            return Encode(Encoding.UTF8.GetBytes(input));
        }

        public static string Encode(byte[] input)
        {
            if (input == null)
            {
                return null;
            }
            var value = Convert.ToBase64String(input);
            value = value.Replace('+', '-').Replace('/', '_');
            // Standard Base64 pads to a multiple of four with at most two '='; e.g. the single
            // byte 0x01 encodes as "AQ==" and leaves here as "AQ".
            if (value.EndsWith("=="))
            {
                value = value.Substring(0, value.Length - 2);
            }
            else if (value.EndsWith("="))
            {
                value = value.Substring(0, value.Length - 1);
            }
            return value;
        }

        public static byte[] Decode(string input)
        {
            if (input == null)
            {
                return null;
            }
            var value = input.Replace('-', '+').Replace('_', '/');
            // Padding is rebuilt from the remainder: "AQ" has length 2, so "==" is appended. A
            // remainder of 1 cannot come from encoding and is left for FromBase64String to reject
            // with a FormatException.
            switch (value.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    value = value + "==";
                    break;
                case 3:
                    value = value + "=";
                    break;
                default:
                    break;
            }
            return Convert.FromBase64String(value);
        }
    }
}
