/*
 * Creates a shortcut file at a variable-expanded destination path, using one handler that runs in
 * the action's own context. The destination directory is opened through the VFS, using the linked
 * credential when the Credential attribute has a link. The shortcut's target, working directory
 * and arguments are variable-expanded before saving, while the description is used as given.
 */
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shared.Helper;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class ShortcutCreate : ActionHandler<ShortcutCreate.Data>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new(context.Action.Context, context =>
        {
            Credential? credential = null;
            if (context.Action.Attributes.TryGetValue(Attributes.Credential, out var value) && value.Link is not null)
                credential = Shared.Agent.Instance.GetCredential(context.Environment, value.Link.ID);

            var dest = context.Variables.Parse(context, context.Data.Path);
            using var directory = VfsDirectory.Open(VfsDirectory.GetDirectoryName(dest), credential?.ToNetworkCredential());

            var shortcut = Shortcut.Create();
            shortcut.Path = context.Variables.Parse(context, context.Data.Target);
            shortcut.Description = context.Data.Description;
            shortcut.WorkingDirectory = context.Variables.Parse(context, context.Data.StartPath);
            shortcut.Arguments = context.Variables.Parse(context, context.Data.Parameters);
            // Save receives the LocalPath of the opened file's Uri, not the VFS file itself.
            shortcut.Save(directory.OpenFile(VfsDirectory.GetFileName(dest)).Path.LocalPath);
        });
    }

    public sealed class Data : ContextData
    {
        public required string Path { get; init; }
        public required string Target { get; init; }
        public string? Description { get; init; }

        public string? StartPath { get; init; }
        public string? Parameters { get; init; }
    }
}
