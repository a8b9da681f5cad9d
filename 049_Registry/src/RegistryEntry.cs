/*
 * Decodes one value text from a .reg file into its registry type and a .NET object in Data, or
 * marks it for removal. The constructor trims the text, and DecodeValue picks a form by its
 * prefix. The hex helpers turn comma-separated hex bytes into bytes and, for string types, into
 * text using the file's encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal class RegistryEntry
{
	private EntryAction m_Action;

	private EntryValueType m_Type;

	internal object Data;

	internal EntryAction Action
	{
		get => m_Action;
		private set => m_Action = value;
	}

	internal EntryValueType ValueKind
	{
		get => m_Type;
		private set => m_Type = value;
	}

	/// <summary>
	/// All whitespace is removed before splitting on commas, so "0a, ff" gives {0x0A, 0xFF}. An
	/// empty text gives no bytes.
	/// </summary>
	private static IEnumerable<byte> StringToBytes(string text)
	{
		if (text.Length == 0)
		{
			return new byte[0];
		}
		return from s in Regex.Split(Regex.Replace(text, "\\s+", string.Empty), ",")
			select Convert.ToByte(s, 16);
	}

	/// <summary>
	/// Each zero character ends one string, and characters after the last zero are not returned. So
	/// "41,00,00,00" in a Unicode file gives ["A"], and "41,42" in an ANSI file gives an empty
	/// result.
	/// </summary>
	private IEnumerable<string> BytesToStrings(string text, ValueEncoding fileType)
	{
		List<string> list = new List<string>();
		IEnumerable<byte> enumerable = StringToBytes(text);
		StringBuilder stringBuilder = new StringBuilder();
		ValueEncoding regFileType = fileType;
		if (regFileType != ValueEncoding.UNICODE)
		{
			if (regFileType == ValueEncoding.ANSI)
			{
				foreach (byte item in enumerable)
				{
					if (item == 0)
					{
						list.Add(stringBuilder.ToString());
						stringBuilder.Clear();
					}
					else
					{
						stringBuilder.Append(Convert.ToChar(item));
					}
				}
			}
			return list.ToArray();
		}
		// Unicode files are read two bytes per character with BitConverter, which on little-endian
		// Windows treats the first byte as the low byte.
		for (int j = 0; j < enumerable.Count(); j += 2)
		{
			ushort character = BitConverter.ToUInt16(enumerable.ToArray(), j);
			if (character == 0)
			{
				list.Add(stringBuilder.ToString());
				stringBuilder.Clear();
			}
			else
			{
				stringBuilder.Append(Convert.ToChar(character));
			}
		}
		return list.ToArray();
	}

	internal RegistryEntry(string definition, ValueEncoding fileType)
	{
		Action = EntryAction.ADD;
		DecodeValue(definition.Trim(), fileType);
	}

	private void DecodeValue(string regValue, ValueEncoding fileType)
	{
		if (regValue.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
		{
			m_Type = EntryValueType.REG_DWORD;
			// Parsed as base-16 two's complement, so "dword:ffffffff" gives -1 and
			// "dword:00000010" gives 16.
			Data = Convert.ToInt32(regValue.Substring(6), 16);
		}
		else if (regValue.StartsWith("hex:", StringComparison.OrdinalIgnoreCase))
		{
			m_Type = EntryValueType.REG_BINARY;
			Data = StringToBytes(regValue.Substring(4)).ToArray();
		}
		else if (regValue.StartsWith("hex(2):", StringComparison.OrdinalIgnoreCase))
		{
			m_Type = EntryValueType.REG_EXPAND_SZ;
			string[] strings = BytesToStrings(regValue.Substring(7), fileType).ToArray();
			// Only the first zero-terminated string is kept, and an empty list gives an empty
			// string.
			Data = ((strings.Length != 0) ? strings[0] : "");
		}
		else if (regValue.StartsWith("hex(0):", StringComparison.OrdinalIgnoreCase))
		{
			m_Type = EntryValueType.REG_LINK;
			string[] strings = BytesToStrings(regValue.Substring(7), fileType).ToArray();
			Data = ((strings.Length != 0) ? strings[0] : "");
		}
		else if (regValue.StartsWith("hex(7):", StringComparison.OrdinalIgnoreCase))
		{
			m_Type = EntryValueType.REG_MULTI_SZ;
			Data = BytesToStrings(regValue.Substring(7), fileType).ToArray();
		}
		else if (regValue.StartsWith("hex(b):", StringComparison.OrdinalIgnoreCase))
		{
			m_Type = EntryValueType.REG_QWORD;
			byte[] bytes = StringToBytes(regValue.Substring(7)).ToArray();
			// Any length other than exactly eight bytes leaves Data null.
			if (bytes.Length == 8)
			{
				Data = BitConverter.ToUInt64(bytes, 0);
				return;
			}
		}
		else if (regValue == "-")
		{
			// A bare "-" removes the value and leaves Data null. It must be tested before the
			// broader "-" prefix below.
			m_Action = EntryAction.REMOVE;
		}
		else if (regValue.StartsWith("-"))
		{
			m_Type = EntryValueType.REG_NONE;
		}
		else if (regValue.StartsWith("\"") && regValue.EndsWith("\""))
		{
			m_Type = EntryValueType.REG_SZ;
			// Strips the quotes and restores escaped backslashes and quotes, so the file text
			// "C:\\Temp" becomes C:\Temp. Text matching none of these forms keeps the default type
			// and a null Data.
			Data = regValue.Substring(1, regValue.Length - 2).Replace("\\\\", "\\").Replace("\\\"", "\"");
		}
	}
}
