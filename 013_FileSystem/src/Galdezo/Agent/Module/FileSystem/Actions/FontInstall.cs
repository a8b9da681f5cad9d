/*
 * Installs a font file from a variable-expanded path using a chain of handlers that pass the
 * file's location along through the shared State. For a user-context action, the font is first
 * staged into a temporary file and then copied with FontContext.User. Otherwise it is copied
 * straight from the source with FontContext.Device. On Windows, a last handler registers the path
 * the copy step left in State.Path.
 */
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shared.Helper;
using Galdezo.Vfs;
using System.Runtime.InteropServices;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class FontInstall : ActionHandler<FontInstall.Data, FontInstall.State>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        if (context.Action.Context == ActionContext.User)
            yield return new(ActionContext.Device, context =>
            {
                // Inside this branch the action is always user-context, so Path always gets a
                // fresh temp file, which the next handler reads and deletes.
                context.State.Path = context.Action.Context == ActionContext.User ? Shared.Agent.Instance.GetTempFile(null) : null;
                var source = context.Variables.Parse(context, context.Data.Path);
                Credential? credential = null;
                // A credential is used only when the Credential attribute carries a link.
                if (context.Action.Attributes.TryGetValue(Attributes.Credential, out var value) && value.Link is not null)
                    credential = Shared.Agent.Instance.GetCredential(context.Environment, value.Link.ID);

                using var directory = VfsDirectory.Open(VfsDirectory.GetDirectoryName(source), credential?.ToNetworkCredential());

                context.State.FileName = VfsDirectory.GetFileName(source);
                // FileName is kept so the copy step names the font after the source file, not the
                // temp file.
                directory.OpenFile(context.State.FileName).CopyTo(VfsFile.Open(context.State.Path, null));
            });

        if (context.Action.Context == ActionContext.User)
            yield return new(ActionContext.Device, context =>
            {
                var file = VfsFile.Open(context.State.Path, null);
                // Path is replaced with the location CopyFont returns, which the install handler
                // reads.
                context.State.Path = FontInstaller.CopyFont(file, context.Data.Policy, context.State.FileName, FontContext.User);
                // The delete is reached only if CopyFont returns without throwing.
                file.Delete();
            });
        else
            yield return new(ActionContext.Device, context =>
            {
                var source = context.Variables.Parse(context, context.Data.Path);
                Credential? credential = null;
                if (context.Action.Attributes.TryGetValue(Attributes.Credential, out var value))
                    if (value.Link is not null)
                        credential = Shared.Agent.Instance.GetCredential(context.Environment, value.Link.ID);

                using var directory = VfsDirectory.Open(VfsDirectory.GetDirectoryName(source), credential?.ToNetworkCredential());

                context.State.Path = FontInstaller.CopyFont(directory.OpenFile(VfsDirectory.GetFileName(source)), context.Data.Policy, VfsDirectory.GetFileName(source), FontContext.Device);
            });

        // The install handler runs in the action's own context.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            yield return new(context.Action.Context, context =>
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return;

                FontInstaller.Install(context.State.Path);
            });
    }

    public sealed class Data : ContextData
    {
        public required string Path { get; init; }
        public CopyPolicy Policy { get; init; } = CopyPolicy.Always;
    }

    public sealed class State : ContextState
    {
        public string? FileName { get; set; }
        public string? Path { get; set; }
    }
}
