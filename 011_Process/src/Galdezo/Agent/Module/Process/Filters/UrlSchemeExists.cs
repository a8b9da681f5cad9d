/*
 * Reports whether the scheme of a name, meaning the text before its first colon, is supported by
 * SchemeManager, after variable expansion.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Galdezo.Agent.Module.Process.Filters;

public sealed class UrlSchemeExists : FilterHandler<UrlSchemeExists.Data>
{
    /// <summary>
    /// Captures everything before the first colon. For example, "myapp:open" yields "myapp", while
    /// a name with no colon or a leading colon fails to match.
    /// </summary>
    [SuppressMessage("Performance", "CA1862:\'ToLowerInvariant\' を呼び出す代わりに `StringComparison` メソッド オーバーロードを使用して大文字と小文字を区別しない比較を行う")]
    static readonly Regex UrlProtocolPattern = new(@"(^[^\:]+)\:", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    public sealed class Data : ContextData
    {
        public required string Name { get; init; }
    }

    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(context.Filter.Context, filterContext =>
            {
                var name = filterContext.Variables.Parse(filterContext, filterContext.Data.Name, true);

                var match = UrlProtocolPattern.Match(name);

                // The scheme is lowercased before the lookup, so "MyApp:" and "myapp:" check the
                // same key.
                return match.Success && SchemeManager.Supported(match.Groups[1].Value.ToLowerInvariant());
            }
        );
    }
}
