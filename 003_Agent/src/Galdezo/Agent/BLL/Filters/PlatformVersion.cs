/*
 * Yields one context handler that returns the platform version from the inventory only when the
 * filter's optional data matches the current platform by ID, client type and product type. A
 * failed check returns null at once, and a blank filter value yields an empty string.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Agent.Shared;
using Galdezo.Cache;

namespace Galdezo.Agent.BLL.Filters;

public sealed class PlatformVersion : FilterHandler<PlatformVersion.Data>
{
    public override bool Predictable => true;

    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(default(FilterContext), executeContext =>
        {
            var platform = Inventory.Get(CacheBehavior.Default).Platform;

            // A null or "*" Type accepts any platform; any other text must equal the platform ID,
            // ignoring case.
            if (executeContext.Data.Type is not null && !StringComparer.OrdinalIgnoreCase.Equals(executeContext.Data.Type, "*"))
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(executeContext.Data.Type, platform.ID))
                {
                    return null;
                }
            }

            // "Client" in any case maps to 1 and other text to 0, so "Server" matches only a
            // platform whose Type is 0.
            if (executeContext.Data.PlatformType is not null && (executeContext.Data.PlatformType.Equals("Client", StringComparison.OrdinalIgnoreCase) ? 1 : 0) != platform.Type)
            {
                return null;
            }

            // A null or empty list skips this check.
            if (executeContext.Data.PlatformProductType is not null && executeContext.Data.PlatformProductType.Length != 0)
            {
                if (!executeContext.Data.PlatformProductType.Contains(platform.ProductType))
                {
                    return null;
                }
            }

            if (string.IsNullOrWhiteSpace(executeContext.Filter.Value))
            {
                return string.Empty;
            }

            return platform.Version;
        });
    }

    public sealed class Data : ContextData
    {
        public string? Type { get; init; }
        public string? PlatformType { get; init; }
        public string[]? PlatformProductType { get; init; }
    }
}
