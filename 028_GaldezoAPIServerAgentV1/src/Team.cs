using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
/// <summary>A team object definition.</summary>
[JsonObject(MemberSerialization.OptIn)]
public class Team
{
	#region -- Data ---------------------------------------------------------------------------

	/// <summary>Unique ID of the team</summary>
	[JsonProperty("id")]
	public System.Guid ID { get; set; }

	/// <summary>Icon of the team</summary>
	[JsonProperty("icon", Ignore = IgnoreCondition.WhenEmpty)]
	public ContentRef Icon { get; set; }

	/// <summary>Name of the team</summary>
	[JsonProperty("name")]
	public string Name { get; set; }

	/// <summary>Description of the team</summary>
	[JsonProperty("description", Ignore = IgnoreCondition.WhenEmpty)]
	public string Description { get; set; }

	/// <summary>True if team can be updated</summary>
	[JsonProperty("updatable", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Updatable { get; set; }

	/// <summary>True if the team can be removed</summary>
	[JsonProperty("removable", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Removable { get; set; }

	#endregion
}
}
