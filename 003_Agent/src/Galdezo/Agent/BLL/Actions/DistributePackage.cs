using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL.Actions;

/// <summary>
/// Dependency action which synchronizes the packages content with the local cache.
/// Does not execute the installation.
/// </summary>
public sealed class DistributePackage : ActionHandler<DistributePackage.Data> {
    /// <inheritdoc/>
    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.Always;
    /// <inheritdoc/>
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
        yield return new ActionContextHandler(ActionContext.Device, static ctx => {
            var package = EnvironmentContextToken.Get(ctx).Zone?.PackageSet.Get(ctx.Data.Value) ?? throw new AgentException($@"Package {ctx.Data.Value} not found.");

            if (EnvironmentContextToken.TryEnterExecute(ctx, ctx.Data.Value)) {
                try {
                    package.CreateDistributeTask(ctx, ctx.Stage, true);
                }
                finally {
                    EnvironmentContextToken.ExitExecute(ctx, ctx.Data.Value);
                }
            }
            else {
                throw new AgentException($@"Dependent package {ctx.Data.Value} cannot be distributed because it is already distributing.");
            }
        });
    }
    /// <summary>
    /// Data for <c><see cref="DistributePackage"/></c>.
    /// </summary>
    public sealed class Data : ContextData {
        /// <summary>
        /// Gets the target <c><see cref="Package"/></c>'s id.
        /// </summary>
        public required System.Guid Value { get; init; }
    }
}
