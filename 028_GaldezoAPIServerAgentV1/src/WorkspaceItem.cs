using System;
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
/// <summary>A workspace item exposed to users.</summary>
[JsonObject(MemberSerialization.OptIn)]
public class WorkspaceItem
{
	#region -- Data ---------------------------------------------------------------------------

	/// <summary>Unique ID of the workspace item</summary>
	[JsonProperty("id")]
	public System.Guid ID { get; set; }

	/// <summary>Optional ID of the workspace item that acts as a source</summary>
	[JsonProperty("shortcutId", Ignore = IgnoreCondition.WhenEmpty)]
	public string ShortcutID { get; set; }

	/// <summary>The collection where the workspace item came from</summary>
	[JsonProperty("collection", Ignore = IgnoreCondition.WhenEmpty)]
	public string Collection { get; set; }

	/// <summary>Reference to the source of the workspace item</summary>
	[JsonProperty("source", Ignore = IgnoreCondition.WhenEmpty)]
	public EntityRef Source { get; set; }

	/// <summary>Name of the workspace item</summary>
	[JsonProperty("name")]
	public string Name { get; set; }

	/// <summary>Type of the workspace item</summary>
	[JsonProperty("type", Ignore = IgnoreCondition.WhenEmpty)]
	public string Type { get; set; }

	/// <summary>Alternative name for launching a workspace item</summary>
	[JsonProperty("altName", Ignore = IgnoreCondition.WhenEmpty)]
	public string AlternativeName { get; set; }

	/// <summary>Excerpt of the workspace item</summary>
	[JsonProperty("excerpt", Ignore = IgnoreCondition.WhenEmpty)]
	public string Excerpt { get; set; }

	/// <summary>Description of the workspace item</summary>
	[JsonProperty("description", Ignore = IgnoreCondition.WhenEmpty)]
	public string Description { get; set; }

	/// <summary>Icon of the workspace item</summary>
	[JsonProperty("icon", Ignore = IgnoreCondition.WhenEmpty)]
	public ContentRef Icon { get; set; }

	/// <summary>True if the workspace item will launch automatically</summary>
	[JsonProperty("autoLaunch", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool AutoLaunch { get; set; }

	/// <summary>True if the workspace item is favorited by the user</summary>
	[JsonProperty("favorite", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Favorite { get; set; }

	/// <summary>Snapshot info for the workspace item</summary>
	[JsonProperty("snapshot", Ignore = IgnoreCondition.WhenEmpty)]
	public SnapshotInfo Snapshot { get; set; }

	/// <summary>Flags indicating new state of item</summary>
	[JsonProperty("new", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool New { get; set; }

	/// <summary>State of the workspace item</summary>
	[JsonProperty("state")]
	public int State { get; set; }

	/// <summary>Position of the workspace item</summary>
	[JsonProperty("position")]
	public int Position { get; set; }

	/// <summary>True if the item is editable by the user</summary>
	[JsonProperty("editable", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Editable { get; set; }

	/// <summary>True if the item can be favorited</summary>
	[JsonProperty("favorable", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Favorable { get; set; }

	/// <summary>True if the item can be auto launched</summary>
	[JsonProperty("autoLaunchable", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool AutoLaunchable { get; set; }

	/// <summary>True if item can be renamed</summary>
	[JsonProperty("renamable", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Renamable { get; set; }

	/// <summary>True if item can be updated</summary>
	[JsonProperty("updatable", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Updatable { get; set; }

	/// <summary>True if the item can be removed</summary>
	[JsonProperty("removable", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Removable { get; set; }

	/// <summary>Rating info of the workspace item</summary>
	[JsonProperty("rating", Ignore = IgnoreCondition.WhenEmpty)]
	public RatingInfo Rating { get; set; }

	/// <summary>True if the workspace item requries internet</summary>
	[JsonProperty("web", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Web { get; set; }

	/// <summary>True if the workspace item can run offline</summary>
	[JsonProperty("offline", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Offline { get; set; }

	/// <summary>Tags for the item</summary>
	[JsonProperty("tags", Ignore = IgnoreCondition.WhenEmpty)]
	public List<Tag> Tags { get; set; }

	/// <summary>Categories for the item</summary>
	[JsonProperty("categories", Ignore = IgnoreCondition.WhenEmpty)]
	public List<Category> Categories { get; set; }

	/// <summary>List of groups the workspace item appears in</summary>
	[JsonProperty("icons", Ignore = IgnoreCondition.WhenEmpty)]
	public IconsInfo Icons { get; set; }

	/// <summary>Number of times item has been launched</summary>
	[JsonProperty("launchCount", Ignore = IgnoreCondition.IfDefaultValue)]
	public int LaunchCount { get; set; }

	/// <summary>Time when the workspace item was last launched by the user</summary>
	[JsonProperty("lastLaunch", Ignore = IgnoreCondition.WhenEmpty)]
	public DateTime? LastLaunch { get; set; }

	/// <summary>List of tag ref ids (internal)</summary>
	[JsonProperty("tagRefs", Ignore = IgnoreCondition.Always)]
	public List<Guid> TagRefs { get; private set; } = new List<Guid>();

	/// <summary>List of category ref ids (internal)</summary>
	[JsonProperty("categoryRefs", Ignore = IgnoreCondition.Always)]
	public List<Guid> CategoryRefs { get; private set; } = new List<Guid>();

	#endregion

	#region -- Factory ------------------------------------------------------------------------

	/// <summary>Simple data object that contains icon group information.</summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class IconsInfo
	{
		/// <summary>True if in workspace</summary>
		[JsonProperty("workspace", Ignore = IgnoreCondition.IfDefaultValue)]
		public bool Workspace { get; set; }

		/// <summary>True if on desktop</summary>
		[JsonProperty("desktop", Ignore = IgnoreCondition.IfDefaultValue)]
		public bool Desktop { get; set; }

		/// <summary>True if on taskbar</summary>
		[JsonProperty("taskBar", Ignore = IgnoreCondition.IfDefaultValue)]
		public bool Taskbar { get; set; }

		/// <summary>True if in start menu</summary>
		[JsonProperty("startMenu", Ignore = IgnoreCondition.IfDefaultValue)]
		public bool StartMenu { get; set; }

		/// <summary>True if on mac desktop</summary>
		[JsonProperty("macDesktop", Ignore = IgnoreCondition.IfDefaultValue)]
		public bool MacDesktop { get; set; }
	}

	/// <summary>Simple data object that contains rating information for a package.</summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RatingInfo
	{
		/// <summary>Total rating from 0-100.</summary>
		[JsonProperty("total", Ignore = IgnoreCondition.IfDefaultValue)]
		public byte Total { get; set; }

		/// <summary>Personal rating from 0-100.</summary>
		[JsonProperty("personal", Ignore = IgnoreCondition.WhenEmpty)]
		public byte? Personal { get; set; }
	}

	/// <summary>Simple data object that contains snaphot information for a package.</summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class SnapshotInfo
	{
		/// <summary>Unique ID of the snapshot.</summary>
		[JsonProperty("id")]
		public Guid ID { get; set; }

		/// <summary>Name of the snapshot.</summary>
		[JsonProperty("name", Ignore = IgnoreCondition.WhenEmpty)]
		public string Name { get; set; }

		/// <summary>Current stage of the package.</summary>
		[JsonProperty("stage")]
		public int Stage { get; set; }

		/// <summary>Time this package was created.</summary>
		[JsonProperty("createdAt")]
		public DateTime CreatedAt { get; set; }

		/// <summary>Current version of the package.</summary>
		[JsonProperty("version")]
		public int Version { get; set; }
	}
	#endregion
}

/// <summary>Flags indicating package update states.</summary>
[Flags]
public enum PackageUpdateFlag
{
	/// <summary>No flags set.</summary>
	None = 0,

	/// <summary>True if updated</summary>
	Updated = 1,

	/// <summary>True if snapshots were updated</summary>
	Snapshots = 2,

	/// <summary>True if archived</summary>
	Archive = 4
}
}
