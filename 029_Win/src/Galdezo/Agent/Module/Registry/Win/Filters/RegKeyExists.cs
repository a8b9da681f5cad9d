/*
 * Filter that passes when a registry key can be opened for reading. The key path has its variables
 * expanded against the filter context and is opened through RegistryHelper without being created.
 * The key is disposed at once, since only its existence matters.
 */
using Galdezo.Agent.Shared;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Runtime.Versioning;

#nullable disable
namespace Galdezo.Agent.Module.Registry.Win.Filters;

[SupportedOSPlatform("windows")]
    public sealed class RegKeyExists : FilterHandler<RegKeyExists.Data>
    {
  public override IEnumerable<FilterHandler<RegKeyExists.Data, ContextState>.FilterContextHandler> Create(
    FilterExecuteContext context)
  {
    yield return new FilterHandler<RegKeyExists.Data, ContextState>.FilterContextHandler(context.Filter.Context, filterContext =>
    {
      // Any exception, whether from expanding variables or from opening the key, is turned into
      // false, so the handler reports a failure as a missing key.
      try
      {
        using (RegistryKey registryKey = RegistryHelper.OpenKeyWithOptions(filterContext.Variables.Parse((ExecuteContext)filterContext, filterContext.Data.Key), false, false, filterContext.Data.Architecture))
          return registryKey != null;
      }
      catch
      {
        return false;
      }
    });
  }

  /// <summary>Provides data for RegKeyExists filter evaluation.</summary>
  public sealed class Data : ContextData
  {
    /// <summary>Gets the registry key path to check.</summary>
    public string Key { get; init; }

    /// <summary>Gets the architecture to check the registry within.</summary>
    public RegistryHelper.RegistryArchitecture Architecture { get; init; }
  }
}
