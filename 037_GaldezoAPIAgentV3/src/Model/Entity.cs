using Galdezo.Json;

namespace Galdezo.API.Agent.V3.Model {
  /// <summary>
  /// Base of the objects the agent's API answers: the identifier and the path the object was read from.
  /// </summary>
  public abstract class Entity<TID> {
    public TID Id { get; protected set; }

    /// <summary>
    /// Path of the object below "/api"; commands and sub objects are addressed from it.
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.Always)]
    internal string path;
  }
}
