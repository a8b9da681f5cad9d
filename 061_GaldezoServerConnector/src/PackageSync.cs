using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class containing package sync information.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	public sealed class PackageSyncVersion
	{
		/// <summary>
		/// Gets the globally unique identifier of this instance.
		/// </summary>
		[JsonProperty]
		public string ID { get; private set; }

		/// <summary>
		/// Gets the globally unique identifier of the connector that produced the package instance this version is paired to.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public string ConnectorID { get; private set; }

		/// <summary>
		/// Gets the date and time in Coordinated Universal Time (UTC) that this version was created.
		/// </summary>
		[JsonProperty]
		public DateTime Created { get; private set; }

		private PackageSyncVersion()
		{
		}
		/// <summary>
		/// Initializes a new instance of this class with the specified arguments.
		/// </summary>
		public PackageSyncVersion(string id, string connectorID, DateTime created)
		{
			ID = id;
			ConnectorID = connectorID;
			Created = created;
		}
	}

	/// <summary>
	/// A class containing package sync information.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class PackageSync
	{
		/// <summary>
		/// Gets the globally unique identifier for this package sync instance.
		/// </summary>
		[JsonProperty]
		public Guid ID { get; private set; }

		/// <summary>
		/// Gets the address of the package instance that this package sync instance was generated from.
		/// </summary>
		[JsonProperty]
		public string ResourceID { get; private set; }

		/// <summary>
		/// Gets information about the last time the package was updated.
		/// </summary>
		[JsonProperty]
		public PackageSyncVersion Version { get; private set; }

		/// <summary>
		/// Gets or sets the list of setting data for this package sync instance.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public List<Setting> Settings { get; private set; } = new List<Setting>();

		private PackageSync()
		{
		}
		/// <summary>
		/// Initializes a new instance of this class with the specified arguments.
		/// </summary>
		public PackageSync(Guid id, string resourceId, PackageSyncVersion version)
		{
			ID = id;
			ResourceID = resourceId;
			Version = version;
		}
	}
}
