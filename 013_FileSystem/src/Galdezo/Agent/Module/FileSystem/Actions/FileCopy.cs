/*
 * Copies one file, or a wildcard-matched set of files, from a source path into a destination
 * directory, optionally using a stored credential. The expanded source path is split into a
 * directory and a name. A pattern name is handed to the directory-level copy, and a plain name is
 * opened and copied as a single file; the action's copy policy governs both.
 */
using System.Collections.Generic;

using Galdezo.Vfs;
using Galdezo.Agent.Shared;
using static Galdezo.Agent.Shared.ActionHandler<Galdezo.Agent.Module.FileSystem.Actions.FileCopy.Data>;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class FileCopy : ActionHandler<FileCopy.Data>
{
    public sealed class Data : ContextData
    {
        public string Source { get; init; }
        public string Destination { get; init; }
        public CopyPolicy Policy { get; init; }
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new(context.Action.Context, (ActionExecuteContext context) =>
        {
            Credential credential = null;
            // The credential is looked up only when a CredentialID attribute exists and carries a
            // link; otherwise it stays null and both directories open with a null network
            // credential.
            if(context.Action.Attributes.TryGetValue("CredentialID", out var attributeCredential) && attributeCredential.Link != null)
                credential = Shared.Agent.Instance.GetCredential(context.Environment, attributeCredential.Link.ID);

            string sourcePath = context.Variables.Parse(context, context.Data.Source);
            string sourceName = VfsEntry.GetFileName(sourcePath);

            using VfsDirectory sourceDirectory = VfsDirectory.Open(VfsEntry.GetDirectoryName(sourcePath), credential?.ToNetworkCredential());
            using VfsDirectory destinationDirectory = VfsDirectory.Open(context.Variables.Parse(context, context.Data.Destination), credential?.ToNetworkCredential());

            // '*' always selects pattern mode, but '?' does so only on a native directory, so
            // "a?.txt" elsewhere is opened as a literal file name.
            if(sourceName.Contains('*') || (sourceDirectory.Native && sourceName.Contains('?')))
            {
                sourceDirectory.CopyTo(destinationDirectory, sourceName, context.Data.Policy);
            }
            else
            {
                VfsFile sourceFile = sourceDirectory.OpenFile(sourceName);

                if(context.Data.Policy != CopyPolicy.Always)
                    if(!destinationDirectory.Exists)
                        destinationDirectory.Create();

                // The copy keeps the source file's name, because Destination names a directory,
                // never a target file.
                VfsFile destinationFile = destinationDirectory.OpenFile(sourceFile.Name);

                sourceFile.CopyTo(destinationFile, context.Data.Policy);
            }
        });
    }
}
