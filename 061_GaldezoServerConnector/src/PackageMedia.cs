using System;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class containing package media information.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class PackageMedia
	{
		/// <summary>
		/// Gets the globally unique identifier for this media item.
		/// </summary>
		[JsonProperty]
		public string ID { get; private set; }

		/// <summary>
		/// Gets or sets the type of this media item.
		/// </summary>
		[JsonProperty]
		public PackageMediaType Type { get; set; }

		/// <summary>
		/// Gets or sets the human readable name of this media.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the description and/or credit of this media.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public string Description { get; set; }

		/// <summary>
		/// Gets or sets the media data.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public Content Content { get; set; }

		/// <summary>
		/// Gets or sets a URL to fetch the media.
		/// </summary>
		[JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
		public Uri Url { get; set; }

		internal PackageMedia()
		{
		}

		/// <summary>
		/// Initializes a new instance of this class with the specified arguments.
		/// </summary>
		public PackageMedia(string id, PackageMediaType type = PackageMediaType.Unknown)
		{
			ID = id;
			Type = type;
		}
	}
}
