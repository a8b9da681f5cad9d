/*
 * Turns .reg text into an ordered list of RegistryKeyEntry objects. ParseContent picks ANSI or
 * Unicode from the header, cuts the text into key sections with KeyRegex and each section into
 * values with ValueRegex. It passes each value's text and the detected encoding to AddValue. Parse
 * and ParseFile are the only constructors, and each returns a filled parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

#nullable disable
internal sealed class RegFileParser
{
  private static readonly Regex FirstHeaderRegex = new Regex(ResourceTextDecoder.DecodeText("", 59590), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
  private static readonly Regex SecondHeaderRegex = new Regex(ResourceTextDecoder.DecodeText("", 60989), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
  private static readonly Regex KeyRegex = new Regex(ResourceTextDecoder.DecodeText("", 59027), RegexOptions.Multiline | RegexOptions.Compiled);
  private static readonly Regex ValueRegex = new Regex(ResourceTextDecoder.DecodeText("", 60727), RegexOptions.Multiline | RegexOptions.Compiled);
  private readonly List<RegistryKeyEntry> entries = new List<RegistryKeyEntry>(16 /*0x10*/);
  private RegFileEncoding encoding = RegFileEncoding.Ansi;

  internal ICollection<RegistryKeyEntry> Entries => this.entries;

  private RegFileParser()
  {
  }

  internal static RegFileParser Parse(string content)
  {
    RegFileParser parser = new RegFileParser();
    parser.ParseContent(content);
    return parser;
  }

  internal static RegFileParser ParseFile(string path)
  {
    RegFileParser parser = new RegFileParser();
    parser.ParseContent(File.ReadAllText(path));
    return parser;
  }

  private void ParseContent(string content)
  {
    // The first header pattern is checked first, so content matching both is treated as ANSI.
    // Content matching neither throws before any entry is built.
    if (RegFileParser.FirstHeaderRegex.IsMatch(content))
      this.encoding = RegFileEncoding.Ansi;
    else if (RegFileParser.SecondHeaderRegex.IsMatch(content))
    {
      this.encoding = RegFileEncoding.Unicode;
    }
    else
      throw new InvalidDataException(ResourceTextDecoder.DecodeText("", 61823));
    foreach (Match keyMatch in RegFileParser.KeyRegex.Matches(content))
    {
      // Group 1 marks the key for deletion when it equals one marker; group 2 is the key path.
      RegistryKeyEntry entry = new RegistryKeyEntry(keyMatch.Groups[1].Value == ResourceTextDecoder.DecodeText("", 62560) ? RegFileOperation.Delete : RegFileOperation.AssumeTrue, keyMatch.Groups[2].Value);
      Match nextMatch = keyMatch.NextMatch();
      int start = keyMatch.Index + keyMatch.Length;
      // A key's body runs from the end of its header to the next header or the end of the content:
      // a header ending at 40 with the next starting at 120 gives an 80-character body.
      string keyBody = content.Substring(start, (nextMatch.Success ? nextMatch.Index : content.Length) - start);
      foreach (Match valueMatch in RegFileParser.ValueRegex.Matches(keyBody))
      {
        Match nextValueMatch = valueMatch.NextMatch();
        int valueStart = valueMatch.Index + valueMatch.Length;
        // A value's data is all the body text up to the next value match.
        string valueData = keyBody.Substring(valueStart, (nextValueMatch.Success ? nextValueMatch.Index : keyBody.Length) - valueStart);
        string valueName = valueMatch.Groups[1].Value.Replace(ResourceTextDecoder.DecodeText("", 61471), ResourceTextDecoder.DecodeText("", 59219)).Replace(ResourceTextDecoder.DecodeText("", 59361), ResourceTextDecoder.DecodeText("", 59629));
        // A quoted name is stored without its quotes, and an unquoted name becomes the default
        // value.
        if (valueName.StartsWith('"') && valueName.EndsWith('"'))
        {
          entry.AddValue(valueName.Substring(1, valueName.Length - 2), valueData, this.encoding);
        }
        else
        {
          entry.AddValue(null, valueData, this.encoding);
        }
      }
      this.entries.Add(entry);
    }
  }
}
