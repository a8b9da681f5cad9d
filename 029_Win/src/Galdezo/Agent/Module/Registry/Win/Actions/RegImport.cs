/*
 * Imports registry entries from a file whose path may contain variables. For user actions two
 * handlers are yielded. The first runs in the elevated-user context and reads the file into the
 * shared State. The second runs in the device context and applies that text. Other contexts get
 * only the second handler, which reads the file itself.
 */
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Registry.Win.Actions;

[SupportedOSPlatform("windows")]
public sealed class RegImport : ActionHandler<RegImport.Data, RegImport.State>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        if (context.Action.Context == ActionContext.User)
        {
            yield return new ActionContextHandler(ActionContext.ElevatedUser, context =>
            {
                var file = Vfs.VfsFile.Open(context.Variables.Parse(context, context.Data.Path));
                context.State.Content = file.ReadText();
            });
        }

        yield return new ActionContextHandler(context.Action.Context == ActionContext.User ? ActionContext.Device : context.Action.Context, context =>
        {
            // Falls back to reading the file here when the elevated-user step did not store
            // Content, as for non-user actions.
            var text = context.State.Content ?? Vfs.VfsFile.Open(context.Variables.Parse(context, context.Data.Path)).ReadText();
            
            // As in RegContent, only user actions pass a user ID, which can still be null without
            // a session.
            RegistryHelper.ApplyEntries(
                text,
                context.Action.Context == ActionContext.User ? context.Environment.UserSession?.UserID : null,
                context.Data.Architecture
            );
        });
    }

    public sealed class Data : ContextData
    {
        public string Path { get; init; }
        public RegistryHelper.RegistryArchitecture Architecture { get; init; }
    }

    public sealed class State : ContextState
    {
        public string? Content { get; set; }
    }
}
