/*
 * Applies a list of INI edits to one file: the single context handler resolves an optional
 * credential, expands variables in the file path, opens the containing directory with that
 * credential and loads the file as an IniFile. Entries are applied in order to that IniFile, which
 * is saved back to the same path once, after all entries.
 */
namespace Galdezo.Agent.Module.FileSystem.Actions;

using System;
using System.Collections.Generic;
using Galdezo.Agent;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Ini;
using Galdezo.Vfs;

public sealed class EditIni : ActionHandler<EditIni.Data>
{
    public sealed class DataEntry
    {
        public string Action { get; init; }

        public string Section { get; init; }

        public string Name { get; init; }

        public string Value { get; init; }
    }

    public sealed class Data : ContextData
    {
        public string File { get; init; }

        /// <summary>
        /// Controls variable expansion of entry values only; the file path is always expanded.
        /// </summary>
        public bool Variables { get; init; } = true;

        public DataEntry[] Edit { get; init; } = Array.Empty<DataEntry>();
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(context.Action.Context, actionContext => {
            Credential credential = null;

            // A credential is looked up only when the attribute exists and has a link; otherwise
            // credential stays null and the directory is opened with a null network credential.
            if (actionContext.Action.Attributes.TryGetValue(Shared.Helper.Attributes.Credential, out var credentialAttribute) && credentialAttribute.Link != null) {
                credential = Shared.Agent.Instance.GetCredential(actionContext.Environment, credentialAttribute.Link.ID);
            }

            var path = actionContext.Variables.Parse(actionContext, actionContext.Data.File, true, null);
            var dir = VfsDirectory.Open(VfsEntry.GetDirectoryName(path), credential?.ToNetworkCredential());

            using var _ = dir as IDisposable;
            var file = dir.OpenFile(VfsEntry.GetFileName(path));
            var ini = IniFile.Create(file.FullName);

            foreach (var entry in actionContext.Data.Edit) {
                var value = actionContext.Data.Variables ? actionContext.Variables.Parse(actionContext, entry.Value, true, null) : entry.Value;

                // Action names match ignoring case, so "add" selects Add; an entry with any other
                // action is skipped silently. Add never overwrites an existing key, AddUnsafe
                // always writes, and Modify writes only when the key already exists.
                if (string.Equals(entry.Action, "Add", StringComparison.OrdinalIgnoreCase)) {
                    if (!ini.ContainsSection(entry.Section)) {
                        ini.AddSection(entry.Section);
                    }

                    if (!ini.ContainsKey(entry.Section, entry.Name)) {
                        ini.SetValue(entry.Section, entry.Name, value);
                    }
                } else if (string.Equals(entry.Action, "AddUnsafe", StringComparison.OrdinalIgnoreCase)) {
                    if (!ini.ContainsSection(entry.Section)) {
                        ini.AddSection(entry.Section);
                    }

                    ini.SetValue(entry.Section, entry.Name, value);
                } else if (string.Equals(entry.Action, "Modify", StringComparison.OrdinalIgnoreCase)) {
                    if (ini.ContainsKey(entry.Section, entry.Name)) {
                        ini.SetValue(entry.Section, entry.Name, value);
                    }
                } else if (string.Equals(entry.Action, "Remove", StringComparison.OrdinalIgnoreCase)) {
                    if (ini.ContainsKey(entry.Section, entry.Name)) {
                        // An empty or null value removes the whole key; a non-empty value goes to
                        // the three-argument RemoveKey overload.
                        if (value == null || value.Length == 0) {
                            ini.RemoveKey(entry.Section, entry.Name);
                        } else {
                            ini.RemoveKey(entry.Section, entry.Name, value);
                        }
                    }
                }
            }

            ini.Save(file.FullName);
        });
    }
}
