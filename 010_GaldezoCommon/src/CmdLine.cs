using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    public static class CmdLine
    {
        /// <summary>
        /// Reads the program's named arguments: "-name", "--name", "-name=value", "-name:value" or "--name value"
        /// (a following argument that doesn't start with '-' is the value). Arguments without a name are skipped.
        /// </summary>
        public static Dictionary<string, string> ParseArguments(bool ignoreCase)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-") || args[i].TrimStart('-').Length == 0)
                {
                    continue;
                }
                string name = args[i].TrimStart('-');
                string value = null;
                int split = name.IndexOfAny(new[] { '=', ':' });
                if (split > 0)
                {
                    value = name.Substring(split + 1);
                    name = name.Substring(0, split);
                }
                else if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    value = args[++i];
                }
                result[name] = value;
            }
            return result;
        }
    }
}
