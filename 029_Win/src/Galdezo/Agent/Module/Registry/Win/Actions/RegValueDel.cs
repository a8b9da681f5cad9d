using System.Collections.Generic;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Registry.Win.Actions;

/// <summary>
/// Action to delete a registry value.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegValueDel : ActionHandler<RegValueDel.Data>
{
    /// <summary>
    /// Execution data.
    /// </summary>
    public sealed class Data : ContextData
    {
        /// <summary>
        /// Registry key to delete the value from.
        /// </summary>
        public string Key { get; init; }

        /// <summary>
        /// Name of the registry value to delete.
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// Architecture of the registry to open.
        /// </summary>
        public RegistryHelper.RegistryArchitecture Architecture { get; init; }
    }

    /// <inheritdoc />
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        // Only the key is mapped to the user's hive; the value name is expanded but left
        // unchanged. In the system branch, both the key and the name are expanded with the
        // execution context before the value is deleted under the chosen architecture.
        if (context.Action.Context == ActionContext.User)
            yield return new ActionContextHandler(ActionContext.Device, static c => RegistryHelper.DeleteValue(RegistryHelper.ReplaceUserHive(c.Variables.Parse(c, c.Data.Key), c.Environment.UserSession?.UserID), c.Variables.Parse(c.Data.Name), c.Data.Architecture));
        else
            yield return new ActionContextHandler(context.Action.Context, static c => RegistryHelper.DeleteValue(c.Variables.Parse(c, c.Data.Key), c.Variables.Parse(c, c.Data.Name), c.Data.Architecture));
    }
}
