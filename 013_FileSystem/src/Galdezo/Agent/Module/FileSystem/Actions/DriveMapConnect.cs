/*
 * Mounts a share as a single action step, optionally onto a drive letter. The share path is passed
 * through the context's variable parser and converted to a URI. It is handed to ShareManager.Mount
 * together with the optional linked credential, the drive URI and the persistence flag.
 */
using System.Net.Sockets;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;
using static Galdezo.Agent.Module.FileSystem.Actions.DriveMapConnect;

namespace Galdezo.Agent.Module.FileSystem.Actions {

    public sealed class DriveMapConnect : ActionHandler<DriveMapConnect.Data> {

        public sealed class Data : ContextData {
            public string Drive { get; init; }
            public string Path { get; init; }
            public bool Persistent { get; init; }
        }

        /// <summary>
        /// Runs under per-device concurrency in the scope named "Drive".
        /// </summary>
        public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;
        public override string ConcurrencyScope => "Drive";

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
                // Action Code


                Uri vDrive = null;
                // A blank or missing drive leaves vDrive null; otherwise a colon is appended, so
                // "Z" becomes "Z:" before parsing, and unlike the path the drive value is not
                // variable-expanded.
                if(!string.IsNullOrWhiteSpace(context.Data.Drive)) { 
                    vDrive = VfsDirectory.ParseUri($"{context.Data.Drive}:");
                }
                ShareManager.Mount(VfsDirectory.ParseUri(context.Variables.Parse(context, context.Data.Path)), credential, vDrive, context.Data.Persistent);
            });
        }
    }
}
