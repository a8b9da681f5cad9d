using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL.Actions;

/// <summary>
/// Dependency action which launches the package.
/// </summary>
public sealed class LaunchPackage : ActionHandler<LaunchPackage.Data> {
    /// <inheritdoc/>
    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.Always;
    /// <inheritdoc/>
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
        yield return new ActionContextHandler(ActionContext.Device, static ctx => {
            var package = EnvironmentContextToken.Get(ctx).Zone?.PackageSet.Get(ctx.Data.Value) ?? throw new AgentException($@"Package {ctx.Data.Value} not found.");

            if (EnvironmentContextToken.TryEnterExecute(ctx, ctx.Data.Value)) {
                try {
                    package.CreateLaunchTask(ctx, ctx.Stage, ctx.Data.Collection, true);
                }
                finally {
                    EnvironmentContextToken.ExitExecute(ctx, ctx.Data.Value);
                }
            }
            else {
                throw new AgentException($@"Package {ctx.Data.Value} cannot be launched because it is already launching.");
            }
        });
    }
    /// <summary>
    /// Data for <c><see cref="LaunchPackage"/></c>.
    /// </summary>
    public sealed class Data : ContextData {
        /// <summary>
        /// Gets the target <c><see cref="Package"/></c>'s id.
        /// </summary>
        public required System.Guid Value { get; init; }
        /// <summary>
        /// Gets the collection the package is launched with.
        /// </summary>
        public required string Collection { get; init; }
    }
}
