using System.IO;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// Contains information about content downloadable from the connector.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class Content : Entity
    {
        /// <summary>
        /// Gets the identifier for the content.
        /// </summary>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenWriting)]
        public string ID { get; protected set; }
        /// <summary>
        /// Gets the filename of the content.
        /// </summary>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenWriting)]
        public virtual string Filename { get; protected set; }
        /// <summary>
        /// Gets the hash of the content.
        /// </summary>
        /// <remarks>
        /// Hashing is not mandatory, but provides a way to verify a file during or after the transfer of the content.
        /// </remarks>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenWriting)]
        public string Hash { get; protected set; }
        /// <summary>
        /// Gets the size of the content.
        /// </summary>
        /// <remarks>
        /// This property is mandatory.
        /// </remarks>
        [JsonProperty]
        public long Size { get; protected set; } = -1;

        public Content()
            : base(EntityType.Content)
        { }

        /// <summary>
        /// Initializes a new <see cref="Content"/>.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="size">The size.</param>
        /// <param name="hash">The hash.</param>
        public Content(string id, string filename = null, long size = -1, string hash = null)
            : base(EntityType.Content)
        {
            ID = id;
            Filename = filename;
            Size = size;
            Hash = hash;
        }

        /// <summary>
        /// Provides access to the content, or null if unavailable.
        /// </summary>
        /// <param name="context">The context.</param>
        public virtual Stream GetStream(ConnectorContext context)
        {
            return null;
        }
    }
}
