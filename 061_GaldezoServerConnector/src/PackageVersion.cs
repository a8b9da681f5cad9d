using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class containing package version information.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class PackageVersion
	{
		/// <summary>
		/// Gets the globally unique identifier of this instance.
		/// </summary>
		[JsonProperty]
		public string ID { get; private set; }

		/// <summary>
		/// Gets the globally unique identifier of the connector that produced this package instance.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public string ConnectorID { get; private set; }

		/// <summary>
		/// Gets or sets the variables assigned to this instance.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public Dictionary<string, string> Variables { get; private set; } = new Dictionary<string, string>();

		/// <summary>
		/// Gets or sets the variables assigned to this instance.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public Dictionary<string, Variable> Variables2 { get; private set; } = new Dictionary<string, Variable>();

		/// <summary>
		/// Gets or sets a unique name describing this instance.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets text describing what this instance did.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public string Description { get; set; }

		/// <summary>
		/// Gets or sets a list of shortcuts that package provides access to.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public Dictionary<string, PackageShortcut> Shortcuts { get; private set; } = new Dictionary<string, PackageShortcut>();

		/// <summary>
		/// Gets or sets all filters assigned to this package.
		/// </summary>
		[JsonProperty]
		public Filters Filters { get; private set; } = new Filters();

		/// <summary>
		/// Gets or sets the event actions defined for this package.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public List<ActionSet> ActionSets { get; private set; } = new List<ActionSet>();

		/// <summary>
		/// Gets or sets a list of IDs with a list of actions to take.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public Dictionary<string, string> Dependencies { get; private set; } = new Dictionary<string, string>();

		private PackageVersion()
		{
		}
		/// <summary>
		/// Initializes a new instance of this class with the specified arguments.
		/// </summary>
		public PackageVersion(string id, string connectorId = null)
		{
			ID = id ?? throw new ArgumentNullException(nameof(id));
			ConnectorID = connectorId;
		}
	}
}
