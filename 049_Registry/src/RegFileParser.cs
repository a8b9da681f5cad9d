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
		text = text.Replace("\r\n", "\n");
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
		foreach (Match item in Regex.Matches(text, "^(?:\\[(-)?(.*)\\]$|@=)$", RegexOptions.Multiline))
		{
			RegistryKeyDefinition registryKeyContent = new RegistryKeyDefinition((item.Groups[1].Value == "-") ? EntryAction.REMOVE : EntryAction.ADD, item.Groups[2].Value);
			Match match = item.NextMatch();
			int num = item.Index + item.Length;
			int num2 = (match.Success ? match.Index : text.Length) - num;
			string text2 = text.Substring(num, num2);
			foreach (Match match2 in Regex.Matches(text2, "^\\s*(\\\"(?:[^\\\"])*\\\"|@|.*?)\\s*=\\s*((?:.*(?:\\\\\\s*(?:\\n.*)*)*)+|\\\"(?:[^\\\"]|\\\")*\\\")\\s*(?:;.+)?$", RegexOptions.Multiline))
			{
				Match match3 = match2.NextMatch();
				int num3 = match2.Index + match2.Length;
				int num4 = (match3.Success ? match3.Index : text2.Length) - num3;
				string value = match2.Groups[2].Value;
				string value2 = match2.Groups[1].Value;
				if (value2.StartsWith("\"") && value2.EndsWith("\""))
				{
					registryKeyContent.AddValue(value2.Substring(1, value2.Length - 2), value, m_FileType);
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
