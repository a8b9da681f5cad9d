/*
 * Makes a new random GUID string on every call and stores nothing.
 */
using System;
using Galdezo.Rest;
using Galdezo.Json;

namespace Galdezo.Server.BLL.IdpAttributes
{
	[JsonObject]
	[RestResource]
	public class Transient : IdpAttribute
	{
		public override string[] GetValues()
		{
			return new string[] { Guid.NewGuid().ToString() };
		}
	}
}
