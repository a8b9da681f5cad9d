/*
 * JSON data class holding one optional file name, null by default.
 */
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
	[JsonObject]
	public class AttributeDataContent
	{
		[JsonProperty] public string filename = null;
	}
}
