/*
 * Serializable reference to a file's content: besides the inherited reference fields it carries
 * the file name, a hash as raw bytes and a size.
 */
using Galdezo.Json;

namespace Galdezo.Agent.Shared;

[JsonObject(MemberSerialization.OptIn)]
public sealed class ContentRef : EntityRef
{
	[JsonProperty] public string FileName { get; set; }

	[JsonProperty] public byte[] Hash { get; set; }

	[JsonProperty] public long Size { get; set; }
}
