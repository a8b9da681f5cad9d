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
  private SwitchState encoding = SwitchState.Ansi;

  internal ICollection<RegistryKeyEntry> Entries => (ICollection<RegistryKeyEntry>) this.entries;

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
    if (RegFileParser.FirstHeaderRegex.IsMatch(content))
      this.encoding = SwitchState.Ansi;
    else if (RegFileParser.SecondHeaderRegex.IsMatch(content))
    {
      this.encoding = SwitchState.Unicode;
    }
    else
      throw new InvalidDataException(ResourceTextDecoder.DecodeText("", 61823));
    foreach (Match match1 in RegFileParser.KeyRegex.Matches(content))
    {
      RegistryKeyEntry entry = new RegistryKeyEntry(match1.Groups[1].Value == ResourceTextDecoder.DecodeText("", 62560) ? ChoiceKind.Delete : ChoiceKind.AssumeTrue, match1.Groups[2].Value);
      Match nextMatch = match1.NextMatch();
      int start = match1.Index + match1.Length;
      string str1 = content.Substring(start, (nextMatch.Success ? nextMatch.Index : content.Length) - start);
      foreach (Match match2 in RegFileParser.ValueRegex.Matches(str1))
      {
        Match nextMatch1 = match2.NextMatch();
        int valueStart = match2.Index + match2.Length;
        string str2 = str1.Substring(valueStart, (nextMatch1.Success ? nextMatch1.Index : str1.Length) - valueStart);
        string valueName = match2.Groups[1].Value.Replace(ResourceTextDecoder.DecodeText("", 61471), ResourceTextDecoder.DecodeText("", 59219)).Replace(ResourceTextDecoder.DecodeText("", 59361), ResourceTextDecoder.DecodeText("", 59629));
        if (valueName.StartsWith('"') && valueName.EndsWith('"'))
        {
          entry.AddValue(valueName.Substring(1, valueName.Length - 2), str2, this.encoding);
        }
        else
        {
          entry.AddValue((string) null, str2, this.encoding);
        }
      }
      this.entries.Add(entry);
    }
  }
}
