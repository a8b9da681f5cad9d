using Galdezo.Vfs;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Action = Galdezo.Deploy.Action;

namespace Galdezo.Deploy.FileSystem.Actions
{
    using Common;
    using Progress = Galdezo.Deploy.Progress;

    /// <summary>
    /// Action that edits a text file
    /// </summary>
    public class EditText : ActionHandler<EditText.Data>
    {
        /// <summary>
        /// The edit operation request
        /// </summary>
        public class DataEntry
        {
            /// <summary>
            /// The search name
            /// </summary>
            public string name;

            /// <summary>
            /// The search pattern
            /// </summary>
            public string search;

            /// <summary>
            /// Wether the search is case-sensitive or not
            /// </summary>
            public bool caseSensitive;

            /// <summary>
            /// Which occurence to modify: 0 = all, 1 = first match and -1 last match
            /// </summary>
            public int occurrence;

            /// <summary>
            /// The action, possible values are:
            /// <list type="bullet">
            /// <item><description>replace - Search and replace text</description></item>
            /// <item><description>append - Search and append text</description></item>
            /// <item><description>prepend - Search and prepend text</description></item>
            /// </list>
            /// </summary>
            public string action;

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
            VfsFile file = VfsFile.Open(variables.Parse(context, data.file));

            Encoding encoding = Encoding.ASCII;
            string text = file.ReadText(ref encoding);

            foreach (DataEntry entry in data.edit)
            {
                string search, replace = data.variables ? variables.Parse(context, entry.value) : entry.value;
                RegexOptions options = (entry.caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.Multiline | RegexOptions.Compiled;
                bool once = true;

                if (String.Equals(entry.action, "prepend", StringComparison.OrdinalIgnoreCase))
                {
                    search = "(" + Regex.Escape(entry.search) + ")";
                    replace = replace.Replace("$0", "$$0") + "$1";
                }                
                else
                {
                    search = Regex.Escape(entry.search);
                    replace = replace.Replace("$0", "$$0");
                }

                Regex regex = new Regex(search, options);
                if (entry.occurrence == 0)
                {
                    if (once)
                    {
                        text = regex.Replace(text, replace);
                    }
                }
                else if (entry.occurrence == 1)
                {
                    if (once)
                    {
                        text = regex.Replace(text, replace, 1);
                    }
                }
                else if (entry.occurrence == -1)
                {
                    if (once)
                    {
                        text = regex.Replace(text, delegate (Match match)
                        {
                            return match.NextMatch().Index == 0 ? match.Result(replace) : match.Value;
                        });
                    }
                }
            }
            file.WriteText(text, encoding);
        }
    }
}
