/*
 * Collects one .reg key section: its add or remove action, its path, an optional default entry and
 * named entries keyed case-insensitively. AddValue decodes each value text into a RegistryEntry
 * and files it by name.
 */
using System;
using System.Collections.Generic;

internal class RegistryKeyDefinition
{
	private EntryAction m_Action;

	private string m_KeyPath;

	private RegistryEntry m_DefaultEntry;

	private Dictionary<string, RegistryEntry> m_Values = new Dictionary<string, RegistryEntry>(StringComparer.OrdinalIgnoreCase);

	internal EntryAction Action
	{
		get => m_Action;
		private set => m_Action = value;
	}

	internal string KeyPath
	{
		get => m_KeyPath;
		private set => m_KeyPath = value;
	}

	internal IDictionary<string, RegistryEntry> Values => m_Values;

	internal RegistryEntry DefaultEntry
	{
		get => m_DefaultEntry;
		private set => m_DefaultEntry = value;
	}

	internal RegistryKeyDefinition(EntryAction itemType, string keyPath)
	{
		Action = itemType;
		KeyPath = keyPath;
	}

	internal void AddValue(string name, string value, ValueEncoding fileType = ValueEncoding.UNICODE)
	{
		RegistryEntry regValueData = new RegistryEntry(value, fileType);
		// An unnamed entry is kept as the default only when it decodes to REG_SZ; other unnamed
		// kinds are dropped. A repeated name replaces the earlier entry.
		if (name == null && regValueData.ValueKind == EntryValueType.REG_SZ)
		{
			DefaultEntry = regValueData;
		}
		else if (name != null)
		{
			m_Values[name] = regValueData;
		}
	}
}
