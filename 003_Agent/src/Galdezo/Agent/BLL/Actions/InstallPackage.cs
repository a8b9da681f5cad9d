/*
 * Installs a package on the device: one device-context handler finds the package by id in the
 * environment's zone, takes that package's execute guard, creates its install task for the current
 * stage, then releases the guard. A second install of the same package while the guard is held
 * throws rather than waits.
 */
using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL.Actions;

/// <summary>
/// Dependency action which installs a <c><see cref="Package"/></c> locally.
/// </summary>
public sealed class InstallPackage : ActionHandler<InstallPackage.Data> {
    /// <inheritdoc/>
    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.Always;
    /// <inheritdoc/>
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
        yield return new ActionContextHandler(ActionContext.Device, static ctx => {
            // Throws when there is no zone or the lookup yields null.
            var package = EnvironmentContextToken.Get(ctx).Zone?.PackageSet.Get(ctx.Data.Value) ?? throw new AgentException($@"Package {ctx.Data.Value} not found.");

            if (EnvironmentContextToken.TryEnterExecute(ctx, ctx.Data.Value)) {
                try {
                    package.CreateInstallTask(ctx, ctx.Stage, true);
                }
                finally {
                    // Runs in finally so a throwing task creation still releases the guard for
                    // this id.
                    EnvironmentContextToken.ExitExecute(ctx, ctx.Data.Value);
                }
            }
            else {
                throw new AgentException($@"Package {ctx.Data.Value} cannot be installed because it is already installing.");
            }
        });
    }
    /// <summary>
    /// Data for <c><see cref="InstallPackage"/></c>.
    /// </summary>
    public sealed class Data : ContextData {
        /// <summary>
        /// Gets the target <c><see cref="Package"/></c>'s id.
        /// </summary>
        public required System.Guid Value { get; init; }
    }
}
