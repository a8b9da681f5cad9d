using System;
using System.Collections.Generic;
using System.Linq;

using Action = Galdezo.Deploy.Action;

namespace Galdezo.Deploy.FileSystem.Actions
{
    using Common;
    using Progress = Galdezo.Deploy.Progress;

    /// <summary>
    /// Action that edits sections, values and keys in a INI file
    /// </summary>
    public class EditINI : ActionHandler<EditINI.Data>
    {
        /// <summary>
        /// The edit operation request
        /// </summary>
        public class DataEntry
        {
            /// <summary>
            /// The action, possible values are:
            /// <list type="bullet">
            /// <item><description>add - Add key/value to section</description></item>
            /// <item><description>set - Set key/value in section</description></item>
            /// <item><description>change - Replace value for key in section</description></item>
            /// <item><description>remove - Remove value or key from section</description></item>
            /// </list>
            /// </summary>
            public string action;

            /// <summary>
            /// The section
            /// </summary>
            public string section;

            /// <summary>
            /// The optional name
            /// </summary>
            public string name;

            /// <summary>
            /// The value
            /// </summary>
            public string value;
        }

        /// <summary>
        /// The action request
        /// </summary>
        public class Data
        {
            /// <summary>
            /// The filepath
            /// </summary>
            public string file;

            /// <summary>
            /// Wether to replace variables or not
            /// </summary>
            public bool variables = true;

            /// <summary>
            /// The edit operations to perform
            /// </summary>
            public List<DataEntry> edit = new List<DataEntry>();
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.Execute(DeployContext, Action, T, Credential, Progress, bool, VariableSet, ExecuteContext)"/>. 
        /// </summary>
		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
        {
            string path = variables.Parse(context, data.file);

            Galdezo.Ini.IniFile ini = Galdezo.Ini.IniFile.Create(path);

            foreach (var entry in data.edit)
            {
                string value = data.variables ? variables.Parse(context, entry.value) : entry.value;

                if (String.Equals(entry.action, "add", StringComparison.OrdinalIgnoreCase))
                {
                    if (!ini.ContainsSection(entry.section))
                        ini.AddSection(entry.section);
                    if (!ini.ContainsKey(entry.section, entry.name))
                        ini.SetValue(entry.section, entry.name, value);
                }
                else if (String.Equals(entry.action, "set", StringComparison.OrdinalIgnoreCase))
                {
                    if (!ini.ContainsSection(entry.section))
                        ini.AddSection(entry.section);
                    ini.SetValue(entry.section, entry.name, value);
                }
                else if (String.Equals(entry.action, "change", StringComparison.OrdinalIgnoreCase))
                {
                    if (ini.ContainsKey(entry.section, entry.name))
                        ini.SetValue(entry.section, entry.name, value);
                }
                else if (String.Equals(entry.action, "remove", StringComparison.OrdinalIgnoreCase))
                {
                    if (ini.ContainsKey(entry.section, entry.name))
                    {
                        if (value == null || value.Length == 0)
                            ini.RemoveKey(entry.section, entry.name);
                        else
                            ini.RemoveKey(entry.section, entry.name, value);
                    }
                }
            }
            ini.Save(path);
        }
    }
}
