using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;

namespace Galdezo.Template
{
    /// <summary>How values are written into the generated text.</summary>
    public enum TemplateEncodingType
    {
        /// <summary>As they are.</summary>
        Plaintext,
        /// <summary>HTML-encoded.</summary>
        HTML,
        /// <summary>As JSON literals (HTML-sensitive characters escaped), for pages that read them in script.</summary>
        Bytecode,
    }

    /// <summary>
    ///   A compiled text template: literal text with <c>{{ name }}</c> placeholders. A name is a path of
    ///   keys separated by dots ("task.name"), looked up in the input dictionaries (or members of other
    ///   objects); a missing value writes nothing.
    /// </summary>
    public sealed class Templater
    {
        private readonly List<string> literals = new List<string>();
        private readonly List<string[]> paths = new List<string[]>();

        private Templater()
        {
        }

        public static Templater Compile(string template)
        {
            var templater = new Templater();
            int position = 0;
            while (true)
            {
                int start = template.IndexOf("{{", position, StringComparison.Ordinal);
                int end = start < 0 ? -1 : template.IndexOf("}}", start + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    templater.literals.Add(template.Substring(position));
                    return templater;
                }

                templater.literals.Add(template.Substring(position, start - position));
                templater.paths.Add(template.Substring(start + 2, end - start - 2).Trim().Split('.'));
                position = end + 2;
            }
        }

        public string Generate(IDictionary<string, object> input, TemplateEncodingType encoding)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < literals.Count; i++)
            {
                builder.Append(literals[i]);
                if (i < paths.Count)
                    builder.Append(Encode(Resolve(input, paths[i]), encoding));
            }

            return builder.ToString();
        }

        private static object Resolve(object value, string[] path)
        {
            foreach (string key in path)
            {
                if (value is IDictionary<string, object> dictionary)
                    value = dictionary.TryGetValue(key, out object item) ? item : null;
                else if (value is IDictionary legacy)
                    value = legacy.Contains(key) ? legacy[key] : null;
                else if (value?.GetType().GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is PropertyInfo property)
                    value = property.GetValue(value);
                else if (value?.GetType().GetField(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is FieldInfo field)
                    value = field.GetValue(value);
                else
                    return null;
            }

            return value;
        }

        private static string Encode(object value, TemplateEncodingType encoding)
        {
            switch (encoding)
            {
                case TemplateEncodingType.Bytecode:
                    return System.Text.Json.JsonSerializer.Serialize(value);
                case TemplateEncodingType.HTML:
                    return WebUtility.HtmlEncode(Convert.ToString(value));
                default:
                    return Convert.ToString(value);
            }
        }
    }
}
