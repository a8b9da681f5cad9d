using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector;

/// <summary>
/// Represents an attribute of an entity
/// </summary>
[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
public sealed class Attribute
{
    /// <summary>
    /// Gets the name of the attribute
    /// </summary>
    [JsonProperty]
    public string Name { get; private set; }
    
    /// <summary>
    /// Gets or sets the settings of the attribute
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
    public Dictionary<string, object> Settings { get; set; }

    /// <summary>
    /// Gets the entity that the attribute belongs to
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
    public Entity Entity { get; set; }

    /// <summary>
    /// Do not use, for JSON only
    /// </summary>
    private Attribute()
        => Name = null;

    /// <summary>
    /// Creates a new instance of the Attribute class
    /// </summary>
    /// <param name="name">The name of the attribute</param>
    public Attribute(string name)
        => Name = name;
}
