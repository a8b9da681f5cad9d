using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class containing package information and settings provided by the connector.
	/// </summary>
	[JsonObject]
	public sealed class Package
	{
		/// <summary>
		/// Gets the globally unique identifier for this package.
		/// </summary>
		[JsonProperty]
		public string ID { get; private set; }

		/// <summary>
		/// Gets or sets the package's icon.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public byte[] Icon { get; set; }

		/// <summary>
		/// Gets or sets the technical name of the package.
		/// </summary>
		[JsonProperty]
		public string Name { get; private set; }

		/// <summary>
		/// Gets or sets the short type to display in the list of packages.
		/// </summary>
		[JsonProperty]
		public string Type { get; private set; }

		/// <summary>
		/// Gets or sets the human readable name to display in the list of packages.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string DisplayName { get; set; }

		/// <summary>
		/// Gets or sets a brief excerpt about the content in the package.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string Excerpt { get; set; }

		/// <summary>
		/// Gets or sets a string that describes the content in the package.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string Description { get; set; }

		/// <summary>
		/// Gets or sets a string that provides information about this package.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string Notes { get; set; }

		/// <summary>
		/// Gets or sets the website used by Galdezo WebPlayer.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public string Website { get; set; }

		/// <summary>
		/// Gets or sets whether to include this package when creating an offline image.
		/// </summary>
		[JsonProperty]
		public bool Offline { get; set; }

		/// <summary>
		/// Gets or sets whether this package can be accessed outside the built-in browser.
		/// </summary>
		[JsonProperty]
		public bool Web { get; set; }

		/// <summary>
		/// Gets or sets whether to promote this package as featured.
		/// </summary>
		[JsonProperty]
		public bool Featured { get; set; }

		/// <summary>
		/// Gets or sets the unique version information for this package. Can be <see langword="null"/> if the package is never enabled
		/// (ie. the entitlements are mutually exclusive to the user) or if the status of the package could not be initially
		/// fetched (ie. a server error occured) but this package's ID was still still requested to be launched.
		/// </summary>
		[JsonProperty]
		public PackageVersion Version { get; set; }

		/// <summary>
		/// Gets or sets whether to enable this package when connecting to the server if the package doesn't already have an
		/// overridden state. <see langword="true"/> by default.
		/// </summary>
		[JsonProperty]
		public bool Enabled { get; set; } = true;

		/// <summary>
		/// Gets or sets the priority of this package. <c>1000</c> by default.
		/// </summary>
		[JsonProperty]
		public int Priority { get; set; } = 1000;

		/// <summary>
		/// Gets or sets whether to automatically launch this package when the user logs in. <see langword="true"/> by default.
		/// </summary>
		[JsonProperty]
		public bool AutoLaunchable { get; set; } = true;

		/// <summary>
		/// Gets a list containing entitlement rules to access this package.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public List<Entitlement> Entitlements { get; private set; } = new List<Entitlement>();

		/// <summary>
		/// Gets a list of media items for this package.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public List<PackageMedia> Media { get; private set; } = new List<PackageMedia>();

		/// <summary>
		/// Gets a list of categories assigned to this package.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public List<Category> Categories { get; private set; } = new List<Category>();

		/// <summary>
		/// Gets a list of tags assigned to this package.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public List<Tag> Tags { get; private set; } = new List<Tag>();

		internal Package()
		{
		}

		/// <summary>
		/// Initializes a new instance of this class with the specified arguments.
		/// </summary>
		public Package(string id, string name, string type)
		{
			ID = id;
			Name = name;
			Type = type;
		}
	}
}
