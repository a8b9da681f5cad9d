/*
 * A labelled entry with a Guid ID, an optional icon, name and description, and a colour.
 * WorkspaceTag derives from it.
 */
using Galdezo.Json;
using System;

namespace Galdezo.Agent.DAL;

[JsonObject(MemberSerialization.OptOut)]
public class WorkspaceLabel
{
    public Guid ID { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public ContentRef Icon { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public String Name { get; set; }
    public String Color { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public String Description { get; set; }
}
