/*
 * Attaches a virtual disk file to a mount directory. Create yields one handler whose callback
 * resolves an optional linked credential, expands variables in both paths, verifies the disk
 * exists through its credentialed parent directory, creates the mount directory if missing and
 * calls VirtualDiskManager.Attach with the ReadOnly flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class AttachVirtualDisk : ActionHandler<AttachVirtualDisk.Data>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(
            context.Action.Context,
            static context =>
            {
                // Stays null without a linked credential attribute, which makes the network
                // credential passed to Open null too.
                Credential credential = null;
                if (context.Action.Attributes.TryGetValue("credential", out var attribute) && attribute.Link is not null)
                {
                    credential = Galdezo.Agent.Shared.Agent.Instance.GetCredential(context.Environment, attribute.Link.ID);
                }

                var path = context.Variables.Parse(context, context.Data.DiskPath);
                var directory = VfsDirectory.Open(VfsEntry.GetDirectoryName(path), credential?.ToNetworkCredential());

                // The as-cast gives null for a non-disposable directory, so nothing is disposed;
                // otherwise the directory stays open until Attach returns.
                using (directory as IDisposable)
                {
                    var disk = directory.OpenFile(VfsEntry.GetFileName(path));
                    if (!disk.Exists) throw new FileNotFoundException("The specified virtual disk bundle does not exist or locked.");

                    var mountPath = VfsDirectory.Open(context.Variables.Parse(context, context.Data.Path));
                    // A missing mount directory is created before attaching, and an existing one
                    // is reused as is.
                    if (!mountPath.Exists) mountPath.Create();

                    VirtualDiskManager.Attach(disk.FullName, mountPath.FullName, context.Data.ReadOnly);
                }
            }
        );
    }

    public sealed class Data : ContextData
    {
        /// <summary>
        /// Gets the path that contains the .dmg, vhd or iso to attach.
        /// </summary>
        public string DiskPath { get; init; }

        /// <summary>
        /// Gets the path to mount the virtual disk to.
        /// </summary>
        public string Path { get; init; }

        /// <summary>
        /// Gets a value indicating whether the virtual disk is read-only.
        /// </summary>
        public bool ReadOnly { get; init; }
    }
}
