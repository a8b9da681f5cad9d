/*
 * Represents a channel as content identified by an opt-in serialized ID, with an optional
 * filename, and it supplies no stream of its own.
 */
using System.IO;
using System.IO.Compression;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.Connector {
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class ContentChannel : Content {
		[JsonProperty]
		public string ID { get; protected set; }

		[JsonProperty(Ignore = IgnoreCondition.WhenReading)]
		public override string Filename { get; protected set; }

		public ContentChannel() { }
		/// <summary>
		/// When the filename argument is omitted, Filename stays null.
		/// </summary>
		public ContentChannel(string id, string filename = null) {
			ID       = id;
			Filename = filename;
		}

		public override Stream GetStream(ConnectorContext context) {
			return null;
		}
	}
}
