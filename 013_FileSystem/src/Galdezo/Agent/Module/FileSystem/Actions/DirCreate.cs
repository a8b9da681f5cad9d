/*
 * Creates a directory as a single action step. The path from the action data is passed through the
 * context's variable parser and opened as a VFS directory, with a credential when the action links
 * one. The directory is then created, and the handle is disposed when the step finishes.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.Shared;
using static Galdezo.Agent.Shared.ActionHandler<Galdezo.Agent.Module.FileSystem.Actions.DirCreate.Data>;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Actions {
    public sealed class DirCreate : ActionHandler<DirCreate.Data> {

        public sealed class Data : ContextData {
            public string Path { get; init; }
        }

        public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
            yield return new(context.Action.Context, context => {
                Credential credential = null;
                {
                    // A credential is looked up only when a "credential" attribute exists and
                    // carries a link; otherwise the directory is opened with a null network
                    // credential.
                    if(context.Action.Attributes.TryGetValue("credential", out Shared.Attribute attrib)) {
                        if(attrib.Link != null) {
                            credential = Shared.Agent.Instance.GetCredential(context.Environment, attrib.Link.ID);
                        }
                    }
                }
                using VfsDirectory dir = VfsDirectory.Open(context.Variables.Parse(context, context.Data.Path), credential?.ToNetworkCredential());
                dir.Create();
            });
        }

    }
}
