/*
 * Plain data objects exchanged over the satellite RPC channel, describing connectors, server
 * identity and content files. They are serialized through Galdezo.Json attributes. ContentSync
 * extends Content with an Operation, so the content fields are declared once and shared by both
 * types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Galdezo.Satellite.RPC
{
  using Galdezo.Json;

  public class ConnectorConfiguration
  {
    public string Name { get; set; }
    public string Type { get; set; }
    public int Direction { get; set; }
    public UInt64 Version { get; set; }
    /// <summary>
    /// Free-form key/value settings whose meaning depends on Type.
    /// </summary>
    public Dictionary<string, object> Settings { get; set; }
  }

  public class ServerInformation
  {
    public Guid ID { get; set; }
    public string Version { get; set; }
    public string Name { get; set; }
    public string FQDN { get; set; }
    public string IP { get; set; }
    public string URL { get; set; }
    [JsonPropertyAttribute(Ignore = IgnoreCondition.Default)]
    public Dictionary<string, object> Settings { get; set; }
  }

  [JsonObjectAttribute(MemberSerialization = MemberSerialization.OptOut)]
  public class ContentSync : Content
  {
    public ContentOperation Operation { get; set; }
  }

  [JsonObjectAttribute(MemberSerialization = MemberSerialization.OptOut)]
  public class Content
  {
    public Guid ID { get; set; }

    [JsonPropertyAttribute(Ignore = IgnoreCondition.Default)]
    public string Filename { get; set; }

    [JsonPropertyAttribute(Ignore = IgnoreCondition.Default)]
    public DateTime? Modified { get; set; }

    [JsonPropertyAttribute(Ignore = IgnoreCondition.Default)]
    public long? Size { get; set; }

    [JsonPropertyAttribute(Ignore = IgnoreCondition.Default)]
    public string Hash { get; set; }
  }

}
