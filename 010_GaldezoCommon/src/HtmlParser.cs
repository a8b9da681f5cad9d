using System;
using System.Collections.Generic;
using System.Text;

namespace Galdezo.Common
{
    /// <summary>
    /// Helper class that implements basic HTML 'parsing'.
    /// </summary>
    public static class HtmlParser
    {
        /// <summary>
        /// Represents a HTML element.
        /// </summary>
        public sealed class HtmlElement
        {
            /// <summary>
            /// Element Name; In lower case.
            /// </summary>
            public string Name { get; internal set; }

            /// <summary>
            /// Additional Element Attributes.
            /// </summary>
            public Dictionary<string, string> Attributes { get { return this.attributes; } }
            private readonly Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Whether or not the element is empty (<c>&lt;br /&gt;</c> or equivalents)
            /// </summary>
            public bool IsEmpty { get; internal set; }
        }

        private static readonly HashSet<byte> whitespace = new HashSet<byte>
        {
            (byte)' ',
            (byte)'\t',
            (byte)'\r',
            (byte)'\n'
        };

        /// <summary>
        /// Attempts to parse an HTML element attribute.
        /// </summary>
        /// <param name="data">Page data.</param>
        /// <param name="index">Cursor position. (points to the next '&lt;' character)</param>
        /// <returns>Attribute information.</returns>
        public static KeyValuePair<string, string>? TryParseAttribute(byte[] data, ref int index)
        {
            for (int i = index; i < data.Length; i++)
            {
                if (data[i] == '=' || data[i] == '/' || data[i] == '>' || whitespace.Contains(data[i]))
                {
                    // there’s a few ways this tag can go…
                    string attrName = i > index ? Encoding.UTF8.GetString(data, index, i - index).ToLowerInvariant() : null;
                    if (string.IsNullOrEmpty(attrName))
                    {
                        index = i;
                        return null;
                    }

                    for (; i < data.Length; i++)
                    {
                        if (!whitespace.Contains(data[i]))
                        {
                            break;
                        }
                    }

                    if (data[i] != '=')
                    {
                        index = (i - 1);
                        return new KeyValuePair<string, string>(attrName, null);
                    }

                    i++;

                    for (; i < data.Length; i++)
                    {
                        if (!whitespace.Contains(data[i]))
                        {
                            break;
                        }
                    }

                    index = i;
                    if (data[i] == '"' || data[i] == '\'')
                    {
                        byte closing = data[i];
                        i++;

                        for (; i < data.Length; i++)
                        {
                            if (data[i] == closing)
                            {
                                break;
                            }
                        }

                        if (i >= data.Length)
                        {
                            break;
                        }

                        if (data[i] != closing)
                        {
                            return null;
                        }

                        string val = Encoding.UTF8.GetString(data, index + 1, i - index - 1);
                        index = i + 1;
                        return new KeyValuePair<string, string>(attrName, val);
                    }
                    else
                    {
                        for (; i < data.Length; i++)
                        {
                            if (whitespace.Contains(data[i]) || (data[i] == '/' && i + 1 < data.Length && data[i + 1] == '>') || data[i] == '>')
                            {
                                break;
                            }
                        }

                        string val = i > index ? Encoding.UTF8.GetString(data, index, i - index) : null;
                        index = i;
                        return new KeyValuePair<string, string>(attrName, val);
                    }
                }
            }

            index = data.Length;
            return null;
        }

        /// <summary>
        /// Attempts to parse an HTML element.
        /// </summary>
        /// <param name="data">Page data.</param>
        /// <param name="index">Cursor position. (starts parsing at this points, so it should point to a '&lt;' character)</param>
        /// <returns>Element Info</returns>
        public static HtmlElement TryParseElement(byte[] data, ref int index)
        {
            if (data[index] != '<')
            {
                // not an element
                return null;
            }

            HtmlElement rv = new HtmlElement();

            // find end of tag name
            for (int i = index + 1; i < data.Length; i++)
            {
                if (whitespace.Contains(data[i]) || data[i] == '/' || data[i] == '>')
                {
                    // found end of the tag name, probably…
                    if ((i - index - 1) == 0)
                    {
                        // no tag name found...
                        return null;
                    }
                    else
                    {
                        // tag found
                        rv.Name = Encoding.UTF8.GetString(data, index + 1, i - index - 1).ToLowerInvariant();
                        index = i;
                        break;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(rv.Name))
            {
                return null;
            }

            // tag found, parse its (probably) optional attributes.
            for (int i = index; i < data.Length; i++)
            {
                for (; i < data.Length; i++)
                {
                    if (!whitespace.Contains(data[i]))
                    {
                        break;
                    }
                }

                for (; i < data.Length; i++)
                {
                    if (!whitespace.Contains(data[i]))
                    {
                        break;
                    }
                }

                KeyValuePair<string, string>? attr = TryParseAttribute(data, ref i);
                if (attr.HasValue)
                {
                    if (!rv.Attributes.ContainsKey(attr.Value.Key))
                    {
                        rv.Attributes.Add(attr.Value.Key, attr.Value.Value);
                    }
                }

                if (i >= data.Length)
                {
                    break;
                }

                if (data[i] == '/')
                {
                    rv.IsEmpty = true;

                    if ((i + 1) >= data.Length)
                    {
                        return null;
                    }
                    i++;
                }

                if (data[i] == '>')
                {
                    index = i + 1;
                    return rv;
                }
            }

            index = data.Length;
            return null;
        }

        /// <summary>
        /// Attempts to find an element's contents. (<c>&lt;title&gt;<b>this</b>&lt;/title&gt;</c>)
        /// </summary>
        /// <param name="data">Page data.</param>
        /// <param name="index">Cursor position. (starts parsing at this points, so it should point to a '&lt;' character)</param>
        /// <param name="element">Element information.</param>
        /// <param name="offset">Beginning of content.</param>
        /// <param name="count">Length of content.</param>
        /// <returns>Whether or not the contents could be found.</returns>
        public static bool TryFindElementContent(byte[] data, ref int index, HtmlElement element, out int offset, out int count)
        {
            for (int i = index; i < (data.Length - 4); i++)
            {
                if (data[i] == '<' && data[i + 1] == '/')
                {
                    // found what appears to be the start of a closing tag.
                    int startIndex = i;
                    i += 2;

                    if ((i + element.Name.Length + 1) <= data.Length)
                    {
                        bool found = true;
                        for (int j = 0; j < element.Name.Length; j++)
                        {
                            if (char.ToLowerInvariant((char)data[i]) != element.Name[j])
                            {
                                found = false;
                                break;
                            }
                            else
                            {
                                i++;
                            }
                        }

                        if (found == false)
                        {
                            continue;
                        }

                        for (; i < data.Length; i++)
                        {
                            if (!whitespace.Contains(data[i]))
                            {
                                break;
                            }
                        }

                        if (data[i] == '>')
                        {
                            if (startIndex == index)
                            {
                                // empty element
                                break;
                            }

                            offset = index;
                            count = startIndex - index;
                            index = i + 1;
                            return true;
                        }
                    }
                }
            }

            index = data.Length;
            offset = -1;
            count = 0;
            return false;
        }

        /// <summary>
        /// Attempts to find the next element in the current page stream.
        /// </summary>
        /// <param name="data">Page data.</param>
        /// <param name="start">Starting point.</param>
        /// <param name="end">Ending point.</param>
        /// <returns>Whether or not an element could be found.</returns>
        public static bool TryFindNextElement(byte[] data, ref int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                if ((i + 1) >= data.Length)
                {
                    return false;
                }

                if ((data[i] == '<') && data[i + 1] != '/')
                {
                    start = i;
                    return true;
                }
            }

            return false;
        }
    }
}
