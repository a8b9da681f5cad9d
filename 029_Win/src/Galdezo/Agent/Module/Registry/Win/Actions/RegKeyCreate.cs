using System.Collections.Generic;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Registry.Win.Actions;

/// <summary>
/// Action to create a registry key.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegKeyCreate : ActionHandler<RegKeyCreate.Data>
{
    /// <summary>
    /// Execution data.
    /// </summary>
    public sealed class Data : ContextData
    {
        /// <summary>
        /// Registry key to create.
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
        // A user-context action is run in the system context so that it can reach the user's hive.
        // The key is then mapped onto that user's hive, not the hive of the account running the
        // agent.
        if (context.Action.Context == ActionContext.User)
            yield return new ActionContextHandler(ActionContext.Device, static c =>
            {
                // Variables are expanded before the hive is replaced. The handle is disposed
                // straight away, because only the call's effect on the registry matters. UserID is
                // null when there is no user session.
                using var _ = RegistryHelper.OpenKey(RegistryHelper.ReplaceUserHive(c.Variables.Parse(c, c.Data.Key), c.Environment.UserSession?.UserID), c.Data.Architecture);
            });
        else
            yield return new ActionContextHandler(context.Action.Context, static c =>
            {
                // Other contexts keep their own context and use the expanded path unchanged.
                using var _ = RegistryHelper.OpenKey(c.Variables.Parse(c, c.Data.Key), c.Data.Architecture);
            });
    }
}
