using Galdezo.Json;

namespace Galdezo.Server.Connector;

/// <summary>
/// Represents the base class for all entities linked to an <see cref="EntityType"/>
/// </summary>
[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
[JsonDerivedAny]
public abstract class Entity
{
    /// <summary>
    /// Gets the type of the entity
    /// </summary>
    [JsonProperty]
    public EntityType Type { get; protected set; }

    /// <summary>
    /// Do not use, for JSON purpose only
    /// </summary>
    protected Entity()
    { }
    
    /// <summary>
    /// Creates a new instance of the entity class
    /// </summary>
    protected Entity(EntityType type)
        => Type = type;
}
