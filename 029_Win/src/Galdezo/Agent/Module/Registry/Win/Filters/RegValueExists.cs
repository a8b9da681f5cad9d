/*
 * Filter that checks whether a registry value exists at a variable-expanded key and name,
 * optionally of a given type. It returns true when the kind is read and either no Type is set or
 * Type equals that kind. Any exception while reading yields false.
 */
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Registry.Win.Filters;

[SupportedOSPlatform("windows")]
public sealed class RegValueExists : FilterHandler<RegValueExists.Data>
{
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(context.Filter.Context, context =>
        {
            try
            {
                var type = RegistryHelper.GetValueKind(
                    context.Variables.Parse(context, context.Data.Key),
                    context.Variables.Parse(context, context.Data.Name),
                    context.Data.Architecture
                );

                // A null Type makes any kind count as a match.
                return context.Data.Type?.Equals(type) ?? true;
            }
            catch
            {
                return false;
            }
        });
    }

    public sealed class Data : ContextData
    {
        public string Key { get; init; }
        public string Name { get; init; }
        public RegValueType? Type { get; init; }
        public RegistryHelper.RegistryArchitecture Architecture { get; init; }
    }
}
