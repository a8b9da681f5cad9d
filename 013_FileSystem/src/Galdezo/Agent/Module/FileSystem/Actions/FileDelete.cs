/*
 * Deletes one file, or every file a wildcard filter matches, in the directory of the expanded
 * source path, optionally using a stored credential. The filter defaults to the file-name part of
 * the source path. Its wildcard test chooses between a directory-level delete and opening and
 * deleting a single file.
 */
using System.Collections.Generic;

using Galdezo.Vfs;
using Galdezo.Agent.Shared;
using static Galdezo.Agent.Shared.ActionHandler<Galdezo.Agent.Module.FileSystem.Actions.FileDelete.Data>;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class FileDelete : ActionHandler<FileDelete.Data>
{
    public sealed class Data : ContextData
    {
        public string Source { get; init; }
        public string Filter { get; init; } = string.Empty;
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new(context.Action.Context, (ActionExecuteContext context) =>
        {
            Credential credential = null;
            if(context.Action.Attributes.TryGetValue("CredentialID", out var attributeCredential) && attributeCredential.Link != null)
                credential = Shared.Agent.Instance.GetCredential(context.Environment, attributeCredential.Link.ID);

            string sourcePath = context.Variables.Parse(context, context.Data.Source);
            string sourceFilter = context.Data.Filter.Length == 0 ? VfsEntry.GetFileName(sourcePath) : context.Data.Filter;

            using VfsDirectory sourceDirectory = VfsDirectory.Open(VfsEntry.GetDirectoryName(sourcePath), credential?.ToNetworkCredential());

            // '*' always selects pattern deletion, while '?' does so only when the directory is
            // native.
            if(sourceFilter.Contains('*') || (sourceDirectory.Native && sourceFilter.Contains('?')))
            {
                sourceDirectory.Delete(sourceFilter);
            }
            else
            {
                // This branch deletes the file named by the source path, so a Filter without
                // wildcards is not used here.
                VfsFile sourceFile = sourceDirectory.OpenFile(VfsEntry.GetFileName(sourcePath));
                sourceFile.Delete();
            }
        });
    }
}
