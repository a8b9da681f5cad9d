/*
 * Parses the text of a .reg export into an ordered list of key definitions. The header line
 * chooses how hex-encoded strings are decoded for every value. Each bracketed key header then
 * starts a section whose lines are matched as name=value pairs and handed to
 * RegistryKeyDefinition. Instances are created only through FromText or FromFile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal class RegFileParser
{
	private List<RegistryKeyDefinition> m_Items = new List<RegistryKeyDefinition>();

	private ValueEncoding m_FileType = ValueEncoding.ANSI;

	private RegFileParser()
	{
	}

	internal ICollection<RegistryKeyDefinition> Definitions => m_Items;

	internal static RegFileParser FromText(string text)
	{
		RegFileParser registryPackage = new RegFileParser();
		registryPackage.Parse(text);
		return registryPackage;
	}

	internal static RegFileParser FromFile(string path)
	{
		RegFileParser registryPackage = new RegFileParser();
		registryPackage.Parse(File.ReadAllText(path));
		return registryPackage;
	}

	private void Parse(string text)
	{
		// Normalizing to "\n" means the multiline anchors and the continuation pattern see only
		// one kind of line break.
		text = text.Replace("\r\n", "\n");
		// A "Windows Registry Editor Version 5.00" header means two bytes per character in hex
		// strings, and "REGEDIT4" means one byte per character. Any other start throws
		// InvalidDataException.
		if (Regex.IsMatch(text, "^Windows Registry Editor Version 5\\.00.*$", RegexOptions.IgnoreCase | RegexOptions.Singleline))
		{
			m_FileType = ValueEncoding.UNICODE;
		}
		else
		{
			if (!Regex.IsMatch(text, "^REGEDIT4.*$", RegexOptions.IgnoreCase | RegexOptions.Singleline))
			{
				throw new InvalidDataException();
			}
			m_FileType = ValueEncoding.ANSI;
		}
		// Matches "[path]" or "[-path]" lines, where a leading minus marks the whole key for
		// removal. The section text runs from the end of the header to the next header or the end
		// of the input.
		foreach (Match item in Regex.Matches(text, "^(?:\\[(-)?(.*)\\]$|@=)$", RegexOptions.Multiline))
		{
			RegistryKeyDefinition registryKeyContent = new RegistryKeyDefinition((item.Groups[1].Value == "-") ? EntryAction.REMOVE : EntryAction.ADD, item.Groups[2].Value);
			Match nextKey = item.NextMatch();
			int sectionStart = item.Index + item.Length;
			int sectionLength = (nextKey.Success ? nextKey.Index : text.Length) - sectionStart;
			string section = text.Substring(sectionStart, sectionLength);
			// Names may be quoted, "@" or bare, values may continue across lines that end in a
			// backslash, and a trailing ";" comment is allowed.
			foreach (Match valueMatch in Regex.Matches(section, "^\\s*(\\\"(?:[^\\\"])*\\\"|@|.*?)\\s*=\\s*((?:.*(?:\\\\\\s*(?:\\n.*)*)*)+|\\\"(?:[^\\\"]|\\\")*\\\")\\s*(?:;.+)?$", RegexOptions.Multiline))
			{
				Match nextValue = valueMatch.NextMatch();
				int valueEnd = valueMatch.Index + valueMatch.Length;
				int restLength = (nextValue.Success ? nextValue.Index : section.Length) - valueEnd;
				string value = valueMatch.Groups[2].Value;
				string valueName = valueMatch.Groups[1].Value;
				// Only quoted names are kept as names. "@" and any unquoted name are passed as
				// null, which RegistryKeyDefinition treats as the default value.
				if (valueName.StartsWith("\"") && valueName.EndsWith("\""))
				{
					registryKeyContent.AddValue(valueName.Substring(1, valueName.Length - 2), value, m_FileType);
				}
				else
				{
					registryKeyContent.AddValue(null, value, m_FileType);
				}
			}
			m_Items.Add(registryKeyContent);
		}
	}
}
