using System;
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
/// <summary>A workspace object definition.</summary>
[JsonObject(MemberSerialization.OptIn)]
public class Workspace
{
	#region -- Data ---------------------------------------------------------------------------

	/// <summary>Unique ID of the workspace</summary>
	[JsonProperty("id")]
	public System.Guid ID { get; set; }

	/// <summary>Reference to the user identity details</summary>
	[JsonProperty("identityInfo", Ignore = IgnoreCondition.WhenEmpty)]
	public IdentityRef User { get; set; }

	/// <summary>Variables of the workspace</summary>
	[JsonProperty("variableSet", Ignore = IgnoreCondition.WhenEmpty)]
	public VariableSet Variables { get; set; }

	/// <summary>Default session context for new ad-hoc sessions</summary>
	[JsonProperty("primaryContext", Ignore = IgnoreCondition.WhenEmpty)]
	public Context PrimaryContext { get; set; }

	/// <summary>List of triggers of the workspace</summary>
	[JsonProperty("events", Ignore = IgnoreCondition.Always)]
	public List<Trigger> Triggers { get; private set; } = new List<Trigger>();

	/// <summary>List of credentials of the workspace</summary>
	[JsonProperty("credentials", Ignore = IgnoreCondition.Always)]
	public List<Credential> Credentials { get; private set; } = new List<Credential>();

	/// <summary>List of packages in the workspace</summary>
	[JsonProperty("items", Ignore = IgnoreCondition.Always)]
	public List<WorkspaceItem> Items { get; private set; } = new List<WorkspaceItem>();

	/// <summary>List of session contexts in the workspace</summary>
	[JsonProperty("contexts")]
	public List<Context> Contexts { get; private set; } = new List<Context>();

	/// <summary>Holder for persitent settings for the web interface</summary>
	[JsonProperty("settings", Ignore = IgnoreCondition.Always)]
	public List<Setting> Settings { get; private set; } = new List<Setting>();

	/// <summary>List of teams</summary>
	[JsonProperty("teams", Ignore = IgnoreCondition.Always)]
	public List<Team> Teams { get; private set; } = new List<Team>();

	/// <summary>List of tags for the user</summary>
	[JsonProperty("tags", Ignore = IgnoreCondition.Always)]
	public List<Tag> Tags { get; private set; } = new List<Tag>();

	/// <summary>List of categories for the user</summary>
	[JsonProperty("categories", Ignore = IgnoreCondition.Always)]
	public List<Category> Categories { get; private set; } = new List<Category>();

	#endregion
}
}
