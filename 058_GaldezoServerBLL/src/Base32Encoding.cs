/*
 * Converts between byte arrays and Base32 text in both directions, packing bytes into 5-bit groups
 * of 32 symbols. ToBytes and ToString keep a running bit count, so a byte or symbol is only
 * emitted once enough bits have built up. CharToValue and ValueToChar map each symbol to a value
 * in 0..31 and back, and throw on anything outside that alphabet.
 */
using System;

namespace Galdezo.Server.BLL
{
    public static class Base32Encoding
    {
        public static byte[] ToBytes(string input)
        {
			if (input == null)
				throw new ArgumentNullException("input");

            if (input.Length == 0)
                return new byte[0];

            // Only trailing '=' is stripped; an '=' elsewhere reaches CharToValue and throws.
            input = input.TrimEnd('=');
            // Integer division drops leftover bits: 8 chars give 40 bits and 5 bytes, while 7
            // chars give 35 bits and 4 bytes, with the last 3 bits discarded.
            var byteCount = input.Length * 5 / 8;
            var returnArray = new byte[byteCount];

            // bitsRemaining counts the free low bits of curByte; it starts at 8 for an empty byte.
            byte curByte = 0, bitsRemaining = 8;
            int mask = 0, arrayIndex = 0;

            foreach (char c in input)
            {
                int cValue = CharToValue(c);

                if (bitsRemaining > 5)
                {
                    mask = cValue << (bitsRemaining - 5);
                    curByte = (byte)(curByte | mask);
                    bitsRemaining -= 5;
                }
                else
                {
                    // When exactly 5 bits are free, the shift is 0 and the byte completes; the
                    // next line then yields 0 (cValue << 8 truncated), and the count returns to 8.
                    mask = cValue >> (5 - bitsRemaining);
                    curByte = (byte)(curByte | mask);
                    returnArray[arrayIndex++] = curByte;
                    curByte = (byte)(cValue << (3 + bitsRemaining));
                    bitsRemaining += 3;
                }
            }

            //if we didn't end with a full byte
            if (arrayIndex != byteCount)
            {
                returnArray[arrayIndex] = curByte;
            }

            return returnArray;
        }

        public static string ToString(byte[] input, bool padding = true)
        {
			if (input == null)
				throw new ArgumentNullException("input");

			if (input.Length == 0)
				return "";

			// Output is always a whole number of 8-char blocks, one per 5 input bytes or part of
			// them: 1 byte gives 8 chars, and 6 bytes give 16.
			var charCount = (int)Math.Ceiling(input.Length / 5d) * 8;
			char[] returnArray = new char[charCount];

			// bitsRemaining is how many bits the pending 5-bit symbol still needs from the next
			// byte.
			byte nextChar = 0, bitsRemaining = 5;
			int arrayIndex = 0;

			foreach (byte b in input)
			{
				nextChar = (byte)(nextChar | (b >> (8 - bitsRemaining)));
				returnArray[arrayIndex++] = ValueToChar(nextChar);

				// Fewer than 4 bits used from this byte means at least 5 are left, so a second
				// full symbol comes out of the same byte.
				if (bitsRemaining < 4)
				{
					nextChar = (byte)((b >> (3 - bitsRemaining)) & 31);
					returnArray[arrayIndex++] = ValueToChar(nextChar);
					bitsRemaining += 5;
				}

				bitsRemaining -= 3;
				nextChar = (byte)((b << bitsRemaining) & 31);
			}

			//if we didn't end with a full char
			if (arrayIndex != charCount)
			{
				// For a single byte, the loop emits b>>3 and leaves (b<<2)&31 pending; that is
				// written here, and 6 '=' pad the result to 8 chars (or it is cut to 2 without
				// padding).
				returnArray[arrayIndex++] = ValueToChar(nextChar);
				if (padding)
					while (arrayIndex != charCount) returnArray[arrayIndex++] = '=';
				else if (arrayIndex != charCount)
					Array.Resize(ref returnArray, arrayIndex);
			}

			return new string(returnArray);
        }

		static int CharToValue(char c)
		{
			var value = (int)c;

			// Three code ranges are accepted; the third maps onto the same values 0..25 as the
			// first, so both spellings decode alike.
			if (value < 91 && value > 64)
				return value - 65;
			// Codes 50..55 minus 24 give values 26..31.
			if (value < 56 && value > 49)
				return value - 24;
			if (value < 123 && value > 96)
				return value - 97;

			throw new ArgumentException("Character is not a Base32 character.", "c");
		}
		static char ValueToChar(byte b)
		{
			// Values 26..31 plus 24 land back on codes 50..55, the inverse of CharToValue's second
			// range.
			if (b < 26)
				return (char)(b + 65);

			if (b < 32)
				return (char)(b + 24);

			throw new ArgumentException("Byte is not a value Base32 value.", "b");
		}
	}
}
