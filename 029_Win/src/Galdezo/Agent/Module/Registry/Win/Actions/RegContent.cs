/*
 * Applies registry entries read from the action's Source content. One handler runs in the device
 * context for user actions and in the action's own context otherwise. It resolves the Source link
 * to a URI, reads that file's text through the VFS and passes it to RegistryHelper.ApplyEntries
 * with the configured architecture.
 */
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Registry.Win.Actions;

[SupportedOSPlatform("windows")]
public sealed class RegContent : ActionHandler<RegContent.Data>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(
            context.Action.Context == ActionContext.User ? ActionContext.Device : context.Action.Context,
            context =>
            {
                Uri? uri = null;
                if (context.Action.Attributes.TryGetValue("Source", out var attribute))
                {
                    if (attribute.Link is ContentRef link)
                        uri = Shared.Agent.Instance.GetContent(context, link);
                }

                // Reached if Source is missing, is not a ContentRef, or resolves to null.
                if (uri == null)
                    throw new SystemException("No source provided");

                var file = Vfs.VfsFile.Open(uri);
                string text = file.ReadText();

                // A user ID is passed only for user actions, and even then it is null without a
                // user session; other contexts pass null.
                RegistryHelper.ApplyEntries(
                    text,
                    context.Action.Context == ActionContext.User ? context.Environment.UserSession?.UserID : null,
                    context.Data.Architecture
                );
            }
        );
    }

    public sealed class Data : ContextData
    {
        public RegistryHelper.RegistryArchitecture Architecture { get; init; }
    }
}
