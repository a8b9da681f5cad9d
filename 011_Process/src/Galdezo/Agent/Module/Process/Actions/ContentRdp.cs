/*
 * Launches a remote desktop session from an action's RDP content, with an optional stored
 * credential. The second step resolves the content to a URI, looks up the credential, and passes
 * the file's local path to RemoteDesktopLauncher along with the TryRdClient flag. On macOS an
 * extra step is yielded first, and it fills State.Path for the second step to use.
 */
namespace Galdezo.Agent.Module.Process.Actions;

using System.Net;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

public sealed class ContentRdp: ActionHandler<ContentRdp.Data, ContentRdp.State>
{
    public sealed class State: ContextState
    {
        public string Path { get; set; }
    }

    public sealed class  Data: ContextData
    {
        public  bool TryRdClient { get; init; }
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        // On macOS only, this step copies the referenced content into a local temp file with an
        // rdp extension and stores that path in State. The launch step then opens the local copy
        // instead of resolving the content again.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield return new(ActionContext.Device, _ =>
            {
                Uri uri = null;
                
                if (_.Action.Attributes.TryGetValue("content", out Attribute attribute))
                {
                    if (attribute.Link is ContentRef contentRef)
                        uri = Agent.Instance.GetContent(_, contentRef);
                }

                if (uri == default) throw new SystemException("Failed to get the RDP content");

                _.State.Path = Agent.Instance.GetTempFile("rdp");
                
                VfsFile.Open(uri).CopyTo(VfsFile.Open(_.State.Path));
            });
        }

        yield return new (ActionContext.Device, _ =>
        {
            Uri uri = null;
            // If the macOS copy step set Path, that path is parsed back into a URI. Otherwise the
            // content reference is resolved here, the same way the copy step does it.
            if (_.State.Path != null)
                uri = VfsFile.ParseUri(_.State.Path);
            else if (_.Action.Attributes.TryGetValue("content", out Attribute attribute))
            {
                if (attribute.Link is ContentRef contentRef)
                    uri = Agent.Instance.GetContent(_, contentRef);
            }

            if (uri == default) throw new SystemException("Failed to get the RDP content");

            NetworkCredential networkCredential = default;
            // The credential is optional. A missing attribute, a null link or a null lookup result
            // all leave networkCredential null, and the launch still goes ahead.
            if (_.Action.Attributes.TryGetValue("credential", out Attribute attributeCredential) && (attributeCredential.Link != null))
                networkCredential = Agent.Instance.GetCredential(_.Environment, attributeCredential.Link.ID)?.ToNetworkCredential();

            // LocalPath turns the URI into a file system path, so the launcher is given a file on
            // disk rather than a URI.
            RemoteDesktopLauncher.Load(uri.LocalPath).Launch(_, networkCredential, _.Data.TryRdClient);
        });
    }
}
