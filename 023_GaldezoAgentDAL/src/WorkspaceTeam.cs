/*
 * A team record with a Guid ID and name, an optional icon and description, and Updatable and
 * Removable flags marked WhenWriting, like the matching flags on WorkspaceItem.
 */
using Galdezo.Json;
using System;

namespace Galdezo.Agent.DAL;

[JsonObject(MemberSerialization.OptOut)]
public sealed class WorkspaceTeam
{
    public Guid ID { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public ContentRef Icon { get; set; }

    public String Name { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public String Description { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Updatable { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Removable { get; set; }
}
