/*
 * Serializable reference to an entity by ID and type, with ContentRef registered as a derived
 * type.
 */
using Galdezo.Json;

namespace Galdezo.Agent.Shared;

[JsonDerivedType(typeof(ContentRef))]
[JsonObject(MemberSerialization.OptIn)]
public class EntityRef
{
	[JsonProperty] public System.Guid ID { get; set; }

	[JsonProperty] public EntityType Type { get; set; }

	/// <summary>
	/// Name is left out of the JSON when null.
	/// </summary>
	[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
	public string Name { get; set; }
}
