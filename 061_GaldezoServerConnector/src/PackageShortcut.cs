using System;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class containing shortcut information.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class PackageShortcut
	{
		/// <summary>
		/// Gets the globally unique identifier for this shortcut.
		/// </summary>
		[JsonProperty]
		public string ID { get; private set; }

		/// <summary>
		/// Gets or sets the shortcut file icon.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		public byte[] Icon { get; set; }

		/// <summary>
		/// Gets the Galdezo collection in the start menu that this shortcut should be placed under.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public string Collection { get; private set; }

		/// <summary>
		/// Gets or sets the name of the shortcut file.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets whether or not to enable this shortcut.
		/// </summary>
		[JsonProperty]
		public bool Enabled { get; set; }

		/// <summary>
		/// Gets or sets brief text describing what this shortcut will allow the user to access.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public string Description { get; set; }

		internal PackageShortcut()
		{
		}

		/// <summary>
		/// Initializes a new instance of this class with the specified arguments.
		/// </summary>
		public PackageShortcut(string id)
		{
			ID = id ?? throw new ArgumentNullException(nameof(id));
			Collection = !string.Equals(id, "Galdezo", StringComparison.OrdinalIgnoreCase) ? id : null;
		}
	}
}
