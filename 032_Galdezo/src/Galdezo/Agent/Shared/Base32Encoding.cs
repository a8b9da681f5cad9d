/*
 * Converts between bytes and a five-bit text alphabet of A to Z followed by 2 to 7. Decoding also
 * accepts lowercase letters and drops trailing padding characters. Encoding packs each byte's bits
 * into five-bit groups and pads the output to a multiple of eight characters.
 */
using System;

namespace Galdezo.Agent.Shared
{
	public static class Base32Encoding
	{
		public static byte[] ToBytes(string input)
		{
			if (input is null)
			{
				throw new ArgumentNullException(TextResolver.ResolveText("", 60348));
			}
			if (input.Length == 0)
			{
				return Array.Empty<byte>();
			}

			input = input.TrimEnd('=');

			// Each character carries five bits, so eight characters give five bytes and two
			// characters give one byte.
			byte[] bytes = new byte[input.Length * 5 / 8];
			byte temp = 0;
			byte bitsAvailableInTemp = 8;

			int shifted = 0;
			int outputIndex = 0;

			foreach (char c in input)
			{
				int x = CharToValue(c);

				if (bitsAvailableInTemp > 5)
				{
					shifted = x << (bitsAvailableInTemp - 5);

					temp = (byte)(temp | shifted);

					bitsAvailableInTemp -= 5;
				}
				else
				{
					shifted = x >> (5 - bitsAvailableInTemp);

					temp = (byte)(temp | shifted);

					bytes[outputIndex++] = temp;

					// The shift is 3 plus the free bits. Tracing "MY": M is 12, shifted left 3 to
					// give 96, with 3 bits left. Y is 24, and 24 shifted right 2 is 6, so the byte
					// is 102. The leftover bits of Y are then dropped.
					temp = (byte)(x << 3 + bitsAvailableInTemp);

					bitsAvailableInTemp += 3;
				}
			}

			// Writes the last partial byte only when the sizing left room for it.
			if (outputIndex != bytes.Length)
				bytes[outputIndex] = temp;

			return bytes;
		}

		public static string ToString(byte[] input, bool padding = true)
		{
			if (input is null)
				throw new ArgumentNullException(TextResolver.ResolveText("", 61089));

			if (input.Length == 0)
				return string.Empty;

			// One input byte gives eight characters. Encoding byte 102 gives M (102 shifted right
			// 3 is 12), then Y (102 shifted left 2, masked with 31, is 24), then six padding
			// characters.
			char[] c = new char[(int)Math.Ceiling(input.Length / 5D) * 8];
			byte index = 0;
			byte leftover = 5;
			int pos = 0;

			foreach (byte b in input)
			{
				index = (byte)(index | b >> 8 - leftover);

				c[pos++] = ValueToChar(index);

				if (leftover < 4)
				{
					index = (byte)((b >> 3 - leftover) & 31);

					c[pos++] = ValueToChar(index);

					leftover += 5;
				}

				leftover -= 3;

				index = (byte)((b << leftover) & 31);
			}


			// Writes the last five-bit group, then fills any remaining slots with padding only if
			// padding is on.
			if (pos != c.Length)
			{
				c[pos++] = ValueToChar(index);

				if (padding)
					while (pos != c.Length)
						c[pos++] = '=';
			}

			return new string(c);
		}

		static int CharToValue(char c)
		{
			int value = c;
			//A-Z
			if (value < 0x5B && value > 0x40)
				return value - 65;
			//2-7
			if (value < 0x38 && value > 0x31)
				return value - 24;
			//a-z
			if (value < 0x7B && value > 0x60)
				return value - 97;

			throw new ArgumentException(TextResolver.ResolveText("", 61696) + c + TextResolver.ResolveText("", 61867) + value + TextResolver.ResolveText("", 61932), TextResolver.ResolveText("", 61899));
		}

		static char ValueToChar(byte b)
		{
			if (b < 26)
				return (char)(b + 65);

			// Values 26 to 31 map to the digits 2 to 7.
			if (b < 32)
				return (char)(b + 24);

			throw new ArgumentException(TextResolver.ResolveText("", 58556), TextResolver.ResolveText("", 61353));
		}
	}
}
