/*
 * Parses the data part of one .reg value into a RegValueType and a .NET object ready for
 * RegistryKey.SetValue. ParseData picks the type from a leading prefix and sends hex data to
 * ParseHexBytes, and string types on to ParseStrings, which decodes according to the file's
 * encoding. A delete marker sets Operation to Delete instead.
 */
using Galdezo.Agent.Module.Registry.Win;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

#nullable disable
internal sealed class RegistryValue
{
  private RegFileOperation operation;
  private RegValueType valueKind;
  private static readonly Regex CleanupRegex = new Regex(ResourceTextDecoder.DecodeText("", 60997), RegexOptions.Compiled);
  private static readonly Regex SeparatorRegex = new Regex(ResourceTextDecoder.DecodeText("", 62480), RegexOptions.Compiled);
  internal object Data;
  internal RegFileOperation Operation
  {
    get => this.operation;
    private set
    {
      this.operation = value;
    }
  }

  internal RegValueType ValueKind
  {
    get => this.valueKind;
    private set
    {
      this.valueKind = value;
    }
  }

  internal RegistryValue(string text, RegFileEncoding encoding)
  {
    this.Operation = RegFileOperation.AssumeTrue;
    // The text is trimmed first, so the prefix and quote checks ignore surrounding whitespace.
    this.ParseData(text.Trim(), encoding);
  }

  private static byte[] ParseHexBytes(string text)
  {
    if (text.Length == 0)
      return Array.Empty<byte>();
    // Cleanup removes matched characters, then the rest is split into pieces that are each parsed
    // as one base-16 byte.
    string[] strings = RegistryValue.SeparatorRegex.Split(RegistryValue.CleanupRegex.Replace(text, string.Empty));
    byte[] bytes = new byte[strings.Length];
    for (int index = 0; index < bytes.Length; ++index)
      bytes[index] = Convert.ToByte(strings[index], 16 /*0x10*/);
    return bytes;
  }

  private static string[] ParseStrings(string text, RegFileEncoding encoding)
  {
    List<string> stringList = new List<string>();
    byte[] bytes = RegistryValue.ParseHexBytes(text);
    StringBuilder stringBuilder = new StringBuilder();
    switch (encoding)
    {
      case RegFileEncoding.Unicode:
        // Pairs of bytes are read as UTF-16 units in machine byte order (little-endian on
        // Windows): 41 00 42 00 00 00 yields "AB". A string is kept only when a zero ends it, so
        // unterminated trailing characters are dropped.
        for (int index = 0; index < bytes.Length; index += 2)
        {
          if (BitConverter.ToUInt16(bytes, index) == 0)
          {
            stringList.Add(stringBuilder.ToString());
            stringBuilder.Clear();
          }
          else
            stringBuilder.Append(Convert.ToChar(BitConverter.ToUInt16(bytes, index)));
        }
        break;
      case RegFileEncoding.Ansi:
        for (int index = 0; index < bytes.Length; ++index)
        {
          // Each byte becomes the char with the same code, and a zero byte ends each string.
          if (bytes[index] == 0)
          {
            stringList.Add(stringBuilder.ToString());
            stringBuilder.Clear();
          }
          else
            stringBuilder.Append(Convert.ToChar(bytes[index]));
        }
        break;
    }
    return stringList.ToArray();
  }

  private void ParseData(string text, RegFileEncoding encoding)
  {
    if (text.StartsWith(ResourceTextDecoder.DecodeText("", 62968), StringComparison.OrdinalIgnoreCase))
    {
      this.ValueKind = RegValueType.REG_DWORD;
      // The hex is read as a signed 32-bit value, so ffffffff becomes -1.
      this.Data = Convert.ToInt32(text.Substring(6), 16 /*0x10*/);
    }
    else if (text.StartsWith(ResourceTextDecoder.DecodeText("", 63562), StringComparison.OrdinalIgnoreCase))
    {
      this.ValueKind = RegValueType.REG_BINARY;
      this.Data = RegistryValue.ParseHexBytes(text.Substring(4));
    }
    else if (text.StartsWith(ResourceTextDecoder.DecodeText("", 63052), StringComparison.OrdinalIgnoreCase))
    {
      this.ValueKind = RegValueType.REG_EXPAND_SZ;
      string[] strings = RegistryValue.ParseStrings(text.Substring(7), encoding);
      // Only the first terminated string is kept; if there is none, the value is empty.
      this.Data = strings.Length != 0 ? strings[0] : "";
    }
    else if (text.StartsWith(ResourceTextDecoder.DecodeText("", 58462), StringComparison.OrdinalIgnoreCase))
    {
      this.ValueKind = RegValueType.REG_LINK;
      string[] strings = RegistryValue.ParseStrings(text.Substring(7), encoding);
      this.Data = strings.Length != 0 ? strings[0] : "";
    }
    else if (text.StartsWith(ResourceTextDecoder.DecodeText("", 61216), StringComparison.OrdinalIgnoreCase))
    {
      this.ValueKind = RegValueType.REG_MULTI_SZ;
      this.Data = RegistryValue.ParseStrings(text.Substring(7), encoding);
    }
    else if (text.StartsWith(ResourceTextDecoder.DecodeText("", 62352), StringComparison.OrdinalIgnoreCase))
    {
      this.ValueKind = RegValueType.REG_QWORD;
      byte[] bytes = RegistryValue.ParseHexBytes(text.Substring(7));
      // Data is set only for exactly eight bytes, for example 01 00 00 00 00 00 00 00 gives 1. Any
      // other length leaves Data null.
      if (bytes.Length == 8)
        this.Data = BitConverter.ToUInt64(bytes, 0);
    }
    else if (text.StartsWith(ResourceTextDecoder.DecodeText("", 57750)))
    {
      // This prefix test is case-sensitive, unlike the others.
      this.ValueKind = RegValueType.REG_NONE;
      this.Data = Array.Empty<byte>();
    }
    else if (text.StartsWith('"') && text.EndsWith('"'))
    {
      this.ValueKind = RegValueType.REG_SZ;
      this.Data = text.Substring(1, text.Length - 2).Replace(ResourceTextDecoder.DecodeText("", 57989), ResourceTextDecoder.DecodeText("", 63172)).Replace(ResourceTextDecoder.DecodeText("", 63163), ResourceTextDecoder.DecodeText("", 60702));
    }
    else
    {
      // Text that matches no type and is not the delete marker leaves ValueKind at its default and
      // Data null.
      if (text != ResourceTextDecoder.DecodeText("", 60089))
        return;
      this.Operation = RegFileOperation.Delete;
    }
  }
}
