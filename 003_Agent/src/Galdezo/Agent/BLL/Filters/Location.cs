/*
 * Supplies location context IDs for a filter, so the result is typed as object. With Primary set,
 * it returns a single primary context ID, preferring the workspace's primary over the zone's, or
 * an empty string when neither exists. Otherwise it gathers the IDs of all workspace and zone
 * contexts into one set of strings.
 */
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Json;

namespace Galdezo.Agent.BLL.Filters;

public sealed class Location : Galdezo.Agent.Shared.FilterHandler<Location.Data>
{
	public sealed class Data : Galdezo.Agent.Shared.ContextData
	{
		/// <summary>
		/// Initialized to true, so data that never sets Primary asks for the primary context only.
		/// </summary>
		private readonly bool primary = true;

		/// <summary>Indicates whether only the primary context should be included.</summary>
		/// <value>True to include only the primary context; false to include all contexts.</value>
		public bool Primary
		{
			get
			{
				return primary;
			}
			init
			{
				primary = value;
			}
		}
	}

	private static object GetLocations(Galdezo.Agent.Shared.FilterHandler<Location.Data, Galdezo.Agent.Shared.ContextState>.FilterExecuteContext context)
	{
		EnvironmentContextToken token = context.Environment as EnvironmentContextToken;
		if (context.Data.Primary)
		{
			if (token.Workspace?.Contexts.Primary != null)
			{
				return token.Workspace.Contexts.Primary?.ID;
			}
			if (token.Zone.Contexts.Primary != null)
			{
				return token.Zone.Contexts.Primary?.ID;
			}
			return "";
		}
		// A set drops duplicates when the same context ID appears in both the workspace and zone
		// lists.
		System.Collections.Generic.HashSet<string> ids = new System.Collections.Generic.HashSet<string>(16);
		// Workspace may be absent; zone contexts are listed unconditionally.
		if (token.Workspace != null)
		{
			foreach (Context item in token.Workspace.Contexts.List(token, default(CacheBehavior), default(CacheAccess)))
			{
				ids.Add(item.ID.ToString());
			}
		}
		foreach (Context item in token.Zone.Contexts.List(token, default(CacheBehavior), default(CacheAccess)))
		{
			ids.Add(item.ID.ToString());
		}
		return ids;
	}

	public override System.Collections.Generic.IEnumerable<Galdezo.Agent.Shared.FilterHandler<Location.Data, Galdezo.Agent.Shared.ContextState>.FilterContextHandler> Create(FilterExecuteContext context)
	{
		yield return new Galdezo.Agent.Shared.FilterHandler<Location.Data, Galdezo.Agent.Shared.ContextState>.FilterContextHandler(
			default,
			(Galdezo.Agent.Shared.FilterHandler<Location.Data, Galdezo.Agent.Shared.ContextState>.FilterExecuteContext it) => GetLocations(it)
		);
	}
}
