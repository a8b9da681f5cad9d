/*
 * Reads, writes and deletes registry keys and values named by text paths of the form hive\subkey,
 * and applies parsed .reg content. Every path goes through TryParseHive, which maps the hive name,
 * and then through OpenKeyWithOptions, which opens the hive in the chosen view and opens or
 * creates the subkey. ApplyEntries replays RegFileParser's entries through these helpers. Callers
 * own and must dispose any key returned to them.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;

#nullable disable
namespace Galdezo.Agent.Module.Registry.Win;

[SupportedOSPlatform("windows")]
    public static class RegistryHelper
    {
    internal static void ApplyFile(string path, string userSid = null, RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default) => RegistryHelper.ApplyEntries(File.ReadAllText(path), userSid, architecture);

    internal static void ApplyEntries(
      string content,
      string userSid = null,
      RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      // Entries are applied in file order, so a later entry for the same key can overwrite or
      // delete what an earlier one set.
      foreach (RegistryKeyEntry entry in RegFileParser.Parse(content).Entries)
      {
        // A key marked for deletion loses its whole subtree; this uses the path as written,
        // without the SID rewrite below.
        if (entry.Operation == RegFileOperation.Delete)
        {
          RegistryHelper.DeleteKey(entry.Path, architecture);
          continue;
        }
        // The key is created if it is missing. It is opened writable only when the entry has a
        // default or named value to change.
        using (RegistryKey registryKey = RegistryHelper.OpenKeyWithOptions(userSid != null ? RegistryHelper.ReplaceUserHive(entry.Path, userSid) : entry.Path, entry.DefaultValue != null || entry.Values.Count > 0, true, architecture))
        {
          // The default value has a null name. Deleting it passes false, so a missing value is not
          // an error.
          if (entry.DefaultValue != null)
          {
            if (entry.DefaultValue.Operation == RegFileOperation.Delete)
              registryKey.DeleteValue(null, false);
            else
              registryKey.SetValue(null, entry.DefaultValue.Data, (RegistryValueKind) entry.DefaultValue.ValueKind);
          }
          foreach (KeyValuePair<string, RegistryValue> keyValuePair in entry.Values)
          {
            if (keyValuePair.Value.Operation == RegFileOperation.Delete)
              registryKey.DeleteValue(keyValuePair.Key, false);
            else
              registryKey.SetValue(keyValuePair.Key, keyValuePair.Value.Data, (RegistryValueKind) keyValuePair.Value.ValueKind);
          }
        }
      }
    }

    internal static RegistryKey OpenKey(
      string keyPath,
      RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      // Opens the key writable and creates it if it is missing, so null comes back only when the
      // hive name is not recognised.
      return RegistryHelper.OpenKeyWithOptions(keyPath, true, true, architecture);
    }

    internal static void DeleteKey(string keyPath, RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      RegistryHive regHive;
      string regPath;
      if (!RegistryHelper.TryParseHive(keyPath, out regHive, out regPath))
        return;
      // RegistryArchitecture values equal RegistryView values, so the cast picks the view
      // directly. Passing false to DeleteSubKeyTree makes a missing key a no-op.
      using (RegistryKey registryKey = RegistryKey.OpenBaseKey(regHive, (RegistryView) architecture))
        registryKey?.DeleteSubKeyTree(regPath, false);
    }

    internal static void DeleteValue(
      string keyPath,
      string valueName,
      RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      // The key is opened writable but not created, so deleting a value under a key that does not
      // exist does nothing.
      using (RegistryKey registryKey = RegistryHelper.OpenKeyWithOptions(keyPath, true, false, architecture))
        registryKey?.DeleteValue(valueName, false);
    }

    internal static void SetValue(
      string keyPath,
      string valueName,
      object value,
      RegValueType valueType,
      RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      using (RegistryKey registryKey = RegistryHelper.OpenKeyWithOptions(keyPath, true, true, architecture))
      {
        if (registryKey == null)
          throw new KeyNotFoundException();
        // A REG_BINARY string is read as hex, two characters per byte: "0AFF" gives {0x0A, 0xFF}.
        // An odd trailing character is dropped because Length / 2 rounds down.
        if (valueType == RegValueType.REG_BINARY && value.GetType() == typeof (string))
        {
          string str = (string) value;
          byte[] bytes = new byte[str.Length / 2];
          for (int index = 0; index < bytes.Length; index++)
            bytes[index] = byte.Parse(str.Substring(index * 2, 2), NumberStyles.HexNumber);
          registryKey.SetValue(valueName, bytes, RegistryValueKind.Binary);
        }
        else if (valueType == RegValueType.REG_MULTI_SZ && value is string text)
        {
          // A REG_MULTI_SZ string is split on either of two separators into one entry per piece,
          // and empty pieces are kept.
          registryKey.SetValue(valueName, text.Split(new string[] { ResourceTextDecoder.DecodeText("", 60305), ResourceTextDecoder.DecodeText("", 62916) }, StringSplitOptions.None), RegistryValueKind.MultiString);
        }
        else
          registryKey.SetValue(valueName, value, (RegistryValueKind) valueType);
      }
    }

    internal static object GetValue(
      string keyPath,
      string valueName,
      RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      using (RegistryKey registryKey = RegistryHelper.OpenKeyWithOptions(keyPath, false, false, architecture))
      {
        // A missing key throws, while a missing value comes back as null from GetValue.
        if (registryKey == null)
          throw new KeyNotFoundException();
        return registryKey.GetValue(valueName);
      }
    }

    internal static RegValueType GetValueKind(
      string keyPath,
      string valueName,
      RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      using (RegistryKey registryKey = RegistryHelper.OpenKeyWithOptions(keyPath, false, false, architecture))
      {
        if (registryKey == null)
          throw new KeyNotFoundException();
        return (RegValueType) registryKey.GetValueKind(valueName);
      }
    }

    internal static object GetValueWithKind(
      string keyPath,
      string valueName,
      out RegValueType valueType,
      RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      using (RegistryKey registryKey = RegistryHelper.OpenKeyWithOptions(keyPath, false, false, architecture))
      {
        if (registryKey == null)
          throw new KeyNotFoundException();
        valueType = (RegValueType) registryKey.GetValueKind(valueName);
        return registryKey.GetValue(valueName);
      }
    }

    internal static RegistryKey OpenParentKey(
      string keyPath,
      out string name,
      bool writable = false,
      RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      // Splits at the last backslash: HKLM\Software\App opens HKLM\Software and sets name to App.
      // A path with one backslash leaves a bare hive name, which TryParseHive rejects, so null is
      // returned. The parent is never created.
      int separatorIndex = keyPath.LastIndexOf('\\');
      if (separatorIndex == -1)
      {
        name = null;
        return null;
      }
      name = keyPath.Substring(separatorIndex + 1);
      return RegistryHelper.OpenKeyWithOptions(keyPath.Substring(0, separatorIndex), writable, false, architecture);
    }

    internal static RegistryKey OpenKeyWithOptions(
      string keyPath,
      bool writable = false,
      bool create = false,
      RegistryHelper.RegistryArchitecture architecture = RegistryHelper.RegistryArchitecture.Default)
    {
      RegistryHive regHive;
      string subKeyName;
      if (!RegistryHelper.TryParseHive(keyPath, out regHive, out subKeyName))
        return null;
      // The base key is disposed when this block ends. The returned subkey is a separate object
      // that the caller must dispose.
      using (RegistryKey registryKey = RegistryKey.OpenBaseKey(regHive, (RegistryView) architecture))
      {
        RegistryKey subKey = registryKey.OpenSubKey(subKeyName, writable);
        // When create is set and the key is missing, CreateSubKey returns a writable key whatever
        // writable says. An existing key keeps the access that was requested.
        return subKey == null & create ? registryKey.CreateSubKey(subKeyName) : subKey;
      }
    }

    /// <summary>
    /// When the path starts with either of two prefixes, the prefix is cut off by its fixed length
    /// (5 or 18 characters) and replaced by a hive prefix, the SID and a separator. Any other path
    /// is returned unchanged.
    /// </summary>
    internal static string ReplaceUserHive(string keyPath, string userSid)
    {
      if (keyPath.StartsWith(ResourceTextDecoder.DecodeText("", 58313), StringComparison.OrdinalIgnoreCase))
        return ResourceTextDecoder.DecodeText("", 58480) + userSid + ResourceTextDecoder.DecodeText("", 57582) + keyPath.Substring(5);
      return keyPath.StartsWith(ResourceTextDecoder.DecodeText("", 59956), StringComparison.OrdinalIgnoreCase) ? ResourceTextDecoder.DecodeText("", 58219) + userSid + ResourceTextDecoder.DecodeText("", 57582) + keyPath.Substring(18) : keyPath;
    }

    internal static bool TryParseHive(string keyPath, out RegistryHive hive, out string subKeyName)
    {
      hive = RegistryHive.CurrentUser;
      subKeyName = null;
      // Only the first backslash separates the hive from the subkey: hklm\Software\App gives
      // LocalMachine and Software\App. The name is upper-cased invariantly, so short and long
      // forms match in any case.
      int separatorIndex = keyPath.IndexOf('\\');
      if (separatorIndex == -1)
        return false;
      subKeyName = keyPath.Substring(separatorIndex + 1);
      switch (keyPath.Substring(0, separatorIndex).ToUpperInvariant())
      {
        case "HKCR":
        case "HKEY_CLASSES_ROOT":
          hive = RegistryHive.ClassesRoot;
          return true;
        case "HKCU":
        case "HKEY_CURRENT_USER":
          hive = RegistryHive.CurrentUser;
          return true;
        case "HKLM":
        case "HKEY_LOCAL_MACHINE":
          hive = RegistryHive.LocalMachine;
          return true;
        case "HKU":
        case "HKEY_USERS":
          hive = RegistryHive.Users;
          return true;
        case "HKCC":
        case "HKEY_CURRENT_CONFIG":
          hive = RegistryHive.CurrentConfig;
          return true;
        default:
          return false;
      }
    }

        /// <summary>
        /// 0 is the default view and 512 is the 32-bit registry view.
        /// </summary>
        public enum RegistryArchitecture
    {
      Default = 0,
      x86 = 512,
    }
    }
