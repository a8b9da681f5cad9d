/*
 * Reports whether an MSI product, given by its product code, is registered under the Windows
 * Uninstall registry key, checking the native view first and then the WOW6432Node view. The filter
 * context picks the hive: LocalMachine for device filters, CurrentUser for all others.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.App.Win.Filters;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MsiInstalled : FilterHandler<MsiInstalled.Data>
{
    public sealed class Data : ContextData
    {
        public string ProductCode { get; init; }
    }


    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new(context.Filter.Context, executeContext =>
        {
            // The product code is expanded through the variables first; if the result is not a
            // GUID, the handler returns null rather than false.
            if (Guid.TryParse(executeContext.Variables.Parse(executeContext, executeContext.Data.ProductCode), out Guid productCodeGuid) == false)
            {
                return null;
            }

            var hive = executeContext.Filter.Context == Shared.FilterContext.Device ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
            try
            {
                using var subKey = hive.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{productCodeGuid:B}");
                if (subKey is not null)
                    return true;
            }
            catch
            {
            }

            try
            {
                using var subKey = hive.OpenSubKey($@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCodeGuid:B}");
                return subKey is not null;
            }
            catch
            {
                return false;
            }
        });
    }
}
