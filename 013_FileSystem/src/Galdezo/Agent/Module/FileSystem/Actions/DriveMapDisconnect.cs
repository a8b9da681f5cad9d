/*
 * Removes a drive mapping: the single context handler turns the optional drive letter and the
 * optional variable-expanded path into URIs, then passes both, with the force flag, to
 * ShareManager.Unmount.
 */
namespace Galdezo.Agent.Module.FileSystem.Actions;

using System;
using System.Collections.Generic;
using Galdezo.Agent;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Vfs;

public sealed class DriveMapDisconnect : ActionHandler<DriveMapDisconnect.Data>
{
    public sealed class Data : ContextData
    {
        public string Drive { get; init; }

        public string Path { get; init; }

        public bool Force { get; init; }
    }

    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;

    public override string ConcurrencyScope => "";

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(context.Action.Context, actionContext => {
            Uri drive = null;
            Uri path = null;

            // A blank drive leaves drive null; otherwise a colon is appended, so "Z" is parsed as
            // "Z:". Unlike Path, the drive text is not run through variable parsing.
            if (!string.IsNullOrWhiteSpace(actionContext.Data.Drive)) {
                drive = VfsDirectory.ParseUri(actionContext.Data.Drive + ":");
            }

            if (!string.IsNullOrWhiteSpace(actionContext.Data.Path)) {
                path = VfsDirectory.ParseUri(actionContext.Variables.Parse(actionContext, actionContext.Data.Path, true, null));
            }

            ShareManager.Unmount(path, drive, actionContext.Data.Force);
        });
    }
}
