/*
 * Extends EntityRef with a file name, a content hash and a size; only the file name has an ignore
 * condition.
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class ContentRef : EntityRef
	{
		[JsonProperty(Name="filename", Ignore=IgnoreCondition.WhenNull)]
		public string FileName { get; set; }

		[JsonProperty(Name="hash")]
		public string Hash { get; set; }

		[JsonProperty(Name="size")]
		public long Size { get; set; }
	}
}
