/*
 * Filter that reads a registry value at a variable-expanded key and name and returns it as the
 * filter result. A requested type that differs from the stored kind, or any exception while
 * reading, produces null instead of a value.
 */
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Registry.Win.Filters;

[SupportedOSPlatform("windows")]
public sealed class RegValue : FilterHandler<RegValue.Data>
{
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(context.Filter.Context, context =>
        {
            try
            {
                object? value = RegistryHelper.GetValueWithKind(
                    context.Variables.Parse(context, context.Data.Key),
                    context.Variables.Parse(context, context.Data.Name),
                    out var type, context.Data.Architecture
                );

                // A null Type accepts any kind.
                if (context.Data.Type != null && context.Data.Type != type)
                    return null;

                // Binary data becomes an uppercase hex string without separators, so the bytes
                // 0x0A, 0xFF give "0AFF".
                if (value is byte[] bytes)
                    return BitConverter.ToString(bytes).Replace("-", "");

                return value;
            }
            catch
            {
                return null;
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
