/*
 * Filter handler that yields the device's fully qualified domain name from the inventory, read
 * with the Valid cache behavior; the null-conditional on Network makes the value null when no
 * network data is recorded.
 */
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL.Filters
{
	public sealed class DeviceFQDN : Galdezo.Agent.Shared.FilterHandler
	{
		public override System.Collections.Generic.IEnumerable<Galdezo.Agent.Shared.FilterHandler<Galdezo.Agent.Shared.ContextData, Galdezo.Agent.Shared.ContextState>.FilterContextHandler> Create(FilterExecuteContext context)
		{
			yield return new Galdezo.Agent.Shared.FilterHandler<Galdezo.Agent.Shared.ContextData, Galdezo.Agent.Shared.ContextState>.FilterContextHandler(
				default,
				(Galdezo.Agent.Shared.FilterHandler<Galdezo.Agent.Shared.ContextData, Galdezo.Agent.Shared.ContextState>.FilterExecuteContext _) => Inventory.Get(Galdezo.Cache.CacheBehavior.Valid).Network?.FQDN
			);
		}
	}
}
