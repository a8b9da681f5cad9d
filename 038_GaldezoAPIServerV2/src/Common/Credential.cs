/*
 * JSON data class pairing a required credential GUID with an optional name.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
	public class Credential
	{
		[JsonProperty(Required = true)] public Guid credentialId;
		[JsonProperty] public string name = null;
	}
}
