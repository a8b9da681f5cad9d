using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    public static class CmdLine
    {
        /// <summary>The value quoted as one command line argument (quotes and backslashes escaped).</summary>
        public static string EscapeString(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Reads the program's named arguments: "-name", "--name" or "/name", each with "=value" or followed by its value
        /// (a following argument that is no name). Arguments without a name are skipped.
        /// </summary>
        public static Dictionary<string, string> ParseArguments(bool ignoreCase)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                if (!IsName(args[i]))
                {
                    continue;
                }
                string name = args[i].TrimStart('-', '/');
                string value = null;
                int split = name.IndexOf('=');
                if (split > 0)
                {
                    value = name.Substring(split + 1);
                    name = name.Substring(0, split);
                }
                else if (i + 1 < args.Length && !IsName(args[i + 1]))
                {
                    value = args[++i];
                }
                result[name] = value;
            }
            return result;
        }

        private static bool IsName(string arg)
        {
            return (arg.StartsWith("-") || arg.StartsWith("/")) && arg.TrimStart('-', '/').Length > 0;
        }
    }
}
