/*
 * Holds one workspace entry as a record mapped to JSON. It carries identity and references,
 * display text, launch and capability flags, launch statistics, and three nested objects for the
 * snapshot, icon placements and rating. The class is marked OptOut, so each public property is
 * governed by its own JsonProperty setting or by the default. Tags and Categories hold only Guid
 * references and are marked IgnoreCondition.Always.
 */
using Galdezo.DAL;
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.DAL;

[JsonObject(MemberSerialization.OptOut)]
public sealed class WorkspaceItem
{
    public String ID { get; set; }
    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public String Collection { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public EntityRef Package { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public EntityRef Source { get; set; }

    public String Name { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public ContentRef Icon { get; set; }

    public String Type { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public String AlternativeName { get; set; }
    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public String Excerpt { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public String Description { get; set; }

    /// <summary>
    /// The Boolean flags from here down to Offline all use IgnoreCondition.WhenWriting, while the
    /// optional references and text fields above use IgnoreCondition.Default. Position and
    /// LaunchCount carry no attribute.
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean AutoLaunch { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Favorite { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean New { get; set; }

    public Int32 Position { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Editable { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Favorable { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean AutoLaunchable { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Renamable { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Updatable { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Removable { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Web { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
    public Boolean Offline { get; set; }

    public Int32 LaunchCount { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public DateTime? LastLaunch { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Default)]
    public WorkspaceItemSnapshot Snapshot { get; set; }
    /// <summary>
    /// Unlike Snapshot, Icons and Rating carry no attribute, and both start as null on a new
    /// instance.
    /// </summary>
    public WorkspaceItemIcons Icons { get; set; }
    public WorkspaceItemRating Rating { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public List<Guid> Tags { get; private set; } = new(8);

    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public List<Guid> Categories { get; private set; } = new(8);

    [JsonObject(MemberSerialization.OptOut)]
    public sealed class WorkspaceItemSnapshot
    {
        public Guid ID { get; set; }
        public Int32 Stage { get; set; }
    }

    [JsonObject(MemberSerialization.OptOut)]
    public sealed class WorkspaceItemRating
    {
        /// <summary>
        /// As a Byte, the total is limited to 0..255.
        /// </summary>
        public Byte Total { get; set; }
    }

    [JsonObject(MemberSerialization.OptOut)]
    public sealed class WorkspaceItemIcons
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
        public Boolean Workspace { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
        public Boolean Desktop { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
        public Boolean StartMenu { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
        public Boolean Taskbar { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
        public Boolean MacDesktop { get; set; }
    }
}
