/*
 * Abstract type for script payloads, tagged as a Complex REST resource, with no properties of its
 * own.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;

	[RestResource(Name = "Galdezo.Server.BLL.Script", Type = RestResourceType.Complex)]
	public abstract class Script
	{
		protected Script()
			: base()
		{
		}
	}
}
