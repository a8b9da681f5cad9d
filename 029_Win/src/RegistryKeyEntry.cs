/*
 * Gathers one key's path, its keep-or-delete operation and its parsed values, keeping the default
 * value apart from the named ones.
 */
using System;
using System.Collections.Generic;

#nullable disable
internal sealed class RegistryKeyEntry
{
  /// <summary>
  /// Names compare case-insensitively, so "Path" and "PATH" are one entry.
  /// </summary>
  private readonly Dictionary<string, RegistryValue> values = new Dictionary<string, RegistryValue>(StringComparer.OrdinalIgnoreCase);
  private RegFileOperation operation;
  private string path;
  private RegistryValue defaultValue;

  internal RegFileOperation Operation
  {
    get => this.operation;
    private set
    {
      this.operation = value;
    }
  }

  internal string Path
  {
    get => this.path;
    private set
    {
      this.path = value;
    }
  }

  internal IDictionary<string, RegistryValue> Values => this.values;

  internal RegistryValue DefaultValue
  {
    get => this.defaultValue;
    private set
    {
      this.defaultValue = value;
    }
  }

  internal RegistryKeyEntry(RegFileOperation operation, string path)
  {
    this.Operation = operation;
    this.Path = path;
  }

  internal void AddValue(string name, string data, RegFileEncoding encoding = RegFileEncoding.Unicode)
  {
    RegistryValue value = new RegistryValue(data, encoding);
    // A null name sets the default value. For both kinds a repeated name replaces the earlier
    // value, so the last one parsed wins.
    if (name == null)
      this.DefaultValue = value;
    else
      this.values[name] = value;
  }
}
