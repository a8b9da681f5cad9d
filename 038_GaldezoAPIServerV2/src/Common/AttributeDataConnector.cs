/*
 * JSON data classes describing an attribute's data connector: a required resource id and version,
 * managed and entitlements flags that default to false, and optional settings, each a required id
 * with an optional value and a checked flag.
 */
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{	
	[JsonObject] 
	public class AttributeDataConnectorSetting
	{
		[JsonProperty(Required = true)] public string id;
		[JsonProperty] public string value = null;
		[JsonProperty] public bool @checked = true;
	}
	
	[JsonObject] 
	public class AttributeDataConnector 
	{
		[JsonProperty(Required = true)] public string resourceId;
		[JsonProperty(Required = true)] public string version;
		[JsonProperty] public bool managed = false;
		[JsonProperty] public bool entitlements = false;
		[JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public List<AttributeDataConnectorSetting> settings = null;
	}
}
