/*
 * Copies one directory into another as a single action step. The source and destination paths from
 * the action data are run through the context's variable parser and opened with the same optional
 * linked credential. The destination is created when it is missing, unless the policy is
 * DoesNotExist, and then the copy is delegated to the source directory with that policy. Both
 * directory handles are disposed when the step ends.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.Shared;
using static Galdezo.Agent.Shared.ActionHandler<Galdezo.Agent.Module.FileSystem.Actions.DirCopy.Data>;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Actions {
    public sealed class DirCopy : ActionHandler<DirCopy.Data> {

        public sealed class Data : ContextData {
            public string Source { get; init; }
            public string Destination { get; init; }
            public CopyPolicy Policy { get; init; }
        }

        public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
            yield return new(context.Action.Context, context => {
                Credential credential = null;
                {
                    if(context.Action.Attributes.TryGetValue("credential", out Shared.Attribute attrib)) {
                        if(attrib.Link != null) {
                            credential = Shared.Agent.Instance.GetCredential(context.Environment, attrib.Link.ID);
                        }
                    }
                }
                using VfsDirectory src = VfsDirectory.Open(context.Variables.Parse(context, context.Data.Source), credential?.ToNetworkCredential());
                using VfsDirectory dst = VfsDirectory.Open(context.Variables.Parse(context, context.Data.Destination), credential?.ToNetworkCredential());
            
                // Under DoesNotExist the destination is not created here; any other policy makes
                // sure it exists before CopyTo runs.
                if(context.Data.Policy != CopyPolicy.DoesNotExist) {
                    if(!dst.Exists) {
                        dst.Create();
                    }
                }
                src.CopyTo(dst, context.Data.Policy);
            
            });
        }

    }
}
