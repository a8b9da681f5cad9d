using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL.Actions;

/// <summary>
/// Action that synchronizes the local content of a package snapshot.
/// Does not execute the installation.
/// </summary>
public sealed class DistributePackageContent : ActionHandler<DistributePackageContent.Data> {
    /// <inheritdoc/>
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
        yield return new ActionContextHandler(ActionContext.Device, static ctx => {
            var package = EnvironmentContextToken.Get(ctx).Zone?.PackageSet.Get(ctx.Data.Package) ?? throw new AgentException($@"Package {ctx.Data.Package} not found.");
            (package.Snapshots.FindById(ctx.Data.Snapshot) ?? throw new AgentException($@"Package snapshot {ctx.Data.Snapshot} not found.")).ProcessContents(ctx, true);
        });
    }
    /// <summary>
    /// Data for <c><see cref="DistributePackageContent"/></c>.
    /// </summary>
    public sealed class Data : ContextData {
        /// <summary>
        /// Gets the target <c><see cref="Package"/></c>'s id.
        /// </summary>
        public required System.Guid Package { get; init; }
        /// <summary>
        /// Gets the targeted package snapshot's id.
        /// </summary>
        public required System.Guid Snapshot { get; init; }
    }
}
