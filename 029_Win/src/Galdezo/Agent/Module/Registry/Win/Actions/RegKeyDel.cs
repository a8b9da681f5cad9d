using System.Collections.Generic;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Registry.Win.Actions;

/// <summary>
/// Action to delete a registry key.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegKeyDel : ActionHandler<RegKeyDel.Data>
{
    /// <summary>
    /// Execution data.
    /// </summary>
    public sealed class Data : ContextData
    {
        /// <summary>
        /// Registry key to delete.
        /// </summary>
        public string Key { get; init; }

        /// <summary>
        /// Architecture of the registry to open.
        /// </summary>
        public RegistryHelper.RegistryArchitecture Architecture { get; init; }
    }

    /// <inheritdoc />
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        // For a user action, deletion runs with system rights against the user's hive. The key
        // path is expanded first and then mapped to that user's ID, which may be null without a
        // session.
        if (context.Action.Context == ActionContext.User)
            yield return new ActionContextHandler(ActionContext.Device, static c => RegistryHelper.DeleteKey(RegistryHelper.ReplaceUserHive(c.Variables.Parse(c, c.Data.Key), c.Environment.UserSession?.UserID), c.Data.Architecture));
        else
            yield return new ActionContextHandler(context.Action.Context, static c => RegistryHelper.DeleteKey(c.Variables.Parse(c, c.Data.Key), c.Data.Architecture));
    }
}
