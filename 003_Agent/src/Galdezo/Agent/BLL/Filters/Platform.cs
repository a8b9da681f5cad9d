/*
 * Returns the inventory platform ID for device context and is marked predictable; the handler
 * ignores its execution context.
 */
using System;
using Galdezo.Agent.Shared;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Galdezo.Agent.BLL.Filters
{
	public sealed class Platform : FilterHandler
	{
		public override bool Predictable => true;

		public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
		{
			yield return new FilterContextHandler(FilterContext.Device, _ => Inventory.Get().Platform.ID);
		}
	}
}
