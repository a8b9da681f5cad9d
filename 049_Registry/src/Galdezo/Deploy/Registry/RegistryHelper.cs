/*
 * Reads and writes the Windows registry from paths given as text, such as "HKLM\Software\X".
 * OpenRootKey splits a path at its first backslash into a predefined hive and the remainder, and
 * OpenKey opens or creates that remainder; the other path-based members build on these two. Import
 * applies parsed .reg text key by key: it deletes whole trees for removal sections and sets or
 * deletes values otherwise. When a user is given, it rewrites those paths under that user's hive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace Galdezo.Deploy.Registry;

public static class RegistryHelper
{
	/// <summary>
	/// The numbers match the Windows registry type codes. RegistryValueKind uses the same codes for
	/// string, expandable string, binary, DWORD, multi-string and QWORD, so SetValue can cast
	/// between the two enums.
	/// </summary>
	public enum RegValueType
	{
		REG_NONE = 0,
		REG_SZ = 1,
		REG_DWORD = 4,
		REG_QWORD = 11,
		REG_MULTI_SZ = 7,
		REG_EXPAND_SZ = 2,
		REG_BINARY = 3
	}

	internal static void ImportFile(string filePath, string user = null)
	{
		Import(File.ReadAllText(filePath), user);
	}

	internal static void Import(string content, string user = null)
	{
		foreach (RegistryKeyDefinition item in RegFileParser.FromText(content).Definitions)
		{
			if (item.Action == EntryAction.REMOVE)
			{
				DeleteKey(item.KeyPath);
				continue;
			}
			// The key is opened writable only when the section carries values to set or delete,
			// and missing keys are created. Only the paths of kept sections are rewritten for the
			// user; removal sections use their path as written.
			RegistryKey registryKey = OpenKey(((user != null) ? ResolveHiveOverride(item.KeyPath, user) : item.KeyPath), item.DefaultEntry != null || item.Values.Count > 0, create: true);
			try
			{
				if (item.DefaultEntry != null)
				{
					if (item.DefaultEntry.Action != EntryAction.REMOVE)
					{
						registryKey.SetValue((string)null, item.DefaultEntry.Data, (RegistryValueKind)item.DefaultEntry.ValueKind);
					}
					else
					{
						// RegistryKey.DeleteValue without the flag throws when the value is
						// absent. The finally block still disposes the key before the exception
						// leaves Import.
						registryKey.DeleteValue((string)null);
					}
				}
				foreach (KeyValuePair<string, RegistryEntry> value in item.Values)
				{
					if (value.Value.Action == EntryAction.REMOVE)
					{
						registryKey.DeleteValue(value.Key);
					}
					else
					{
						registryKey.SetValue(value.Key, value.Value.Data, (RegistryValueKind)value.Value.ValueKind);
					}
				}
			}
			finally
			{
				registryKey?.Dispose();
			}
		}
	}

	internal static RegistryKey OpenOrCreateKey(string path)
	{
		return OpenKey(path, writable: true, create: true);
	}

	internal static void DeleteKey(string path)
	{
		using RegistryKey registryKey = OpenRootKey(path, out var lastPath);
		if (registryKey != null)
		{
			registryKey.DeleteSubKeyTree(lastPath, throwOnMissingSubKey: false);
		}
	}

	internal static void DeleteValue(string path, string name)
	{
		using RegistryKey registryKey = OpenKey(path, writable: true, create: false);
		if (registryKey != null)
		{
			registryKey.DeleteValue(name, throwOnMissingValue: false);
		}
	}

	internal static void SetValue(string path, string name, object value, RegValueType valueType)
	{
		using RegistryKey registryKey = OpenKey(path, writable: true, create: true);
		if (registryKey == null)
		{
			throw new KeyNotFoundException();
		}
		// A hex string is read two characters per byte, so "0AFF" becomes {0x0A, 0xFF}. An odd
		// trailing character is dropped because the length is halved with integer division.
		if (valueType == RegValueType.REG_BINARY && value.GetType() == typeof(string))
		{
			string hex = (string)value;
			byte[] array = new byte[hex.Length / 2];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
			}
			registryKey.SetValue(name, array, RegistryValueKind.Binary);
		}
		else if (valueType == RegValueType.REG_MULTI_SZ && value is string lines)
		{
			// Multi-string text separates items with blank lines, so single newlines stay inside
			// an item.
			registryKey.SetValue(name, lines.Split(new string[2] { "\n\n", "\r\n\r\n" }, StringSplitOptions.None), RegistryValueKind.MultiString);
		}
		else
		{
			registryKey.SetValue(name, value, (RegistryValueKind)valueType);
		}
	}

	internal static object GetValue(string path, string name)
	{
		using RegistryKey registryKey = OpenKey(path, writable: false, create: false);
		// A missing key throws, while a missing value on an existing key returns null from
		// RegistryKey.GetValue.
		if (registryKey == null)
		{
			throw new KeyNotFoundException();
		}
		return registryKey.GetValue(name);
	}

	internal static RegistryKey OpenParentKey(string path, out string lastPath, bool writable = false)
	{
		// Splits at the last backslash, so "HKLM\Software\X" opens "HKLM\Software" and reports "X"
		// as the last part. A path without a backslash gives null for both.
		int separator = path.LastIndexOf('\\');
		if (separator == -1)
		{
			lastPath = null;
			return null;
		}
		lastPath = path.Substring(separator + 1);
		return OpenKey(path.Substring(0, separator), writable, create: false);
	}

	internal static RegistryKey OpenKey(string path, bool writable = false, bool create = false)
	{
		using RegistryKey registryKey = OpenRootKey(path, out var lastPath);
		if (registryKey == null)
		{
			return null;
		}
		RegistryKey subKey = registryKey.OpenSubKey(lastPath, writable);
		if (subKey == null && create)
		{
			// CreateSubKey returns the new or existing key writable, whatever the writable
			// argument says.
			return registryKey.CreateSubKey(lastPath);
		}
		return subKey;
	}

	internal static string ResolveHiveOverride(string path, string user)
	{
		// Only paths rooted at the two long hive names are rewritten under HKEY_USERS with the
		// user name and "_Classes". Short forms such as "HKLM" and all other roots pass through
		// unchanged.
		if (path.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
		{
			return "HKEY_USERS\\" + user + "_Classes" + path.Substring(5);
		}
		if (path.StartsWith("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase))
		{
			return "HKEY_USERS\\" + user + "_Classes" + path.Substring(18);
		}
		return path;
	}

	internal static RegistryKey OpenRootKey(string path, out string lastPath)
	{
		// Hive names are compared in upper case, so "hklm\..." also works. An unknown hive or a
		// path with no backslash returns null, which OpenKey passes on.
		int separator = path.IndexOf('\\');
		if (separator == -1)
		{
			lastPath = null;
			return null;
		}
		lastPath = path.Substring(separator + 1);
		return path.Substring(0, separator).ToUpper() switch
		{
			"HKCC" => Microsoft.Win32.Registry.CurrentConfig, 
			"HKCR" => Microsoft.Win32.Registry.ClassesRoot, 
			"HKCU" => Microsoft.Win32.Registry.CurrentUser, 
			"HKLM" => Microsoft.Win32.Registry.LocalMachine, 
			"HKEY_LOCAL_MACHINE" => Microsoft.Win32.Registry.LocalMachine, 
			"HKEY_CURRENT_CONFIG" => Microsoft.Win32.Registry.CurrentConfig, 
			"HKEY_CLASSES_ROOT" => Microsoft.Win32.Registry.ClassesRoot, 
			"HKEY_CURRENT_USER" => Microsoft.Win32.Registry.CurrentUser, 
			"HKEY_USERS" => Microsoft.Win32.Registry.Users, 
			"HKU" => Microsoft.Win32.Registry.Users, 
			_ => null, 
		};
	}
}
