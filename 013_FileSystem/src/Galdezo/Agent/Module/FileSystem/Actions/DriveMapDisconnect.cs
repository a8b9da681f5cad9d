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
        yield return new ActionContextHandler(context.Action.Context, @as => {
            Uri drive = null;
            Uri path = null;

            if (!string.IsNullOrWhiteSpace(@as.Data.Drive)) {
                drive = VfsDirectory.ParseUri(@as.Data.Drive + ":");
            }

            if (!string.IsNullOrWhiteSpace(@as.Data.Path)) {
                path = VfsDirectory.ParseUri(@as.Variables.Parse(@as, @as.Data.Path, true, null));
            }

            ShareManager.Unmount(path, drive, @as.Data.Force);
        });
    }
}
