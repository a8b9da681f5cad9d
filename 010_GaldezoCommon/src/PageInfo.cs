/*
 * Finds the first head element in raw HTML bytes that has a matching closing tag, then walks the
 * elements inside it to pick out the title text and an icon link address. It drives HtmlParser
 * with a shared byte cursor: TryFindNextElement moves to a '<' not followed by '/',
 * TryParseElement reads the tag and moves past its '>', and TryFindElementContent locates the
 * closing tag and returns the content's offset and length. Null is returned when no such head is
 * found.
 */
using System;
using System.Text;

namespace Galdezo.Common
{
    /// <summary>
    /// Information about a particular HTML page.
    /// </summary>
    public class PageInfo
    {
        /// <summary>
        /// <c>&lt;title&gt;</c> contents
        /// </summary>
        public string Title { get; internal set; }

        /// <summary>
        /// location of the icon (usually starting from the site specified directly)
        /// </summary>
        public string IconHref { get; internal set; }

        /// <summary>
        /// Parses the incoming byte stream for basic page information.
        /// </summary>
        /// <param name="htmlData"></param>
        public static PageInfo ParsePage(byte[] htmlData)
        {
            int index = 0;

            // find <head> tag
            while (index < htmlData.Length)
            {
                if (!HtmlParser.TryFindNextElement(htmlData, ref index, htmlData.Length))
                {
                    break;
                }

                HtmlParser.HtmlElement element = HtmlParser.TryParseElement(htmlData, ref index);
                if (element == null)
                {
                    // Stepping past the '<' that failed to parse keeps TryFindNextElement from
                    // stopping on the same byte forever.
                    index++;
                    continue;
                }

                if (string.Equals(element.Name, "head"))
                {
                    if (!HtmlParser.TryFindElementContent(htmlData, ref index, element, out int ttlOffset, out int ttlCount))
                    {
                        // A failed content search sets the cursor to the end of the data, so this
                        // ends the outer loop and leads to a null result.
                        continue;
                    }

                    string iconHref = null;
                    string title = null;
                    // The inner scan runs from the start of the head content up to the cursor,
                    // which now sits just after the closing head tag.
                    int rewindIndex = ttlOffset;

                    while (rewindIndex < index)
                    {
                        if (!HtmlParser.TryFindNextElement(htmlData, ref rewindIndex, index))
                        {
                            break;
                        }

                        HtmlParser.HtmlElement innerEl = HtmlParser.TryParseElement(htmlData, ref rewindIndex);
                        if (innerEl == null)
                        {
                            rewindIndex++;
                            continue;
                        }

                        if (string.Equals(innerEl.Name, "title"))
                        {
                            if (HtmlParser.TryFindElementContent(htmlData, ref rewindIndex, innerEl, out int titleOffset, out int titleCount))
                            {
                                // The cursor is already past the closing title tag here; a later
                                // title in the same head replaces an earlier one.
                                title = Encoding.ASCII.GetString(htmlData, titleOffset, titleCount);
                                continue;
                            }
                        }

                        if (string.Equals(innerEl.Name, "link"))
                        {
                            if ((innerEl.Attributes.TryGetValue("rel", out string rel)) &&
                                (innerEl.Attributes.TryGetValue("href", out string href)))
                            {
                                // Attribute names match in any case, but the rel value must be
                                // exactly "icon" or "shortcut icon"; the last matching link wins.
                                if (string.Equals(rel, "icon") || string.Equals(rel, "shortcut icon"))
                                {
                                    iconHref = href;
                                }
                            }
                        }
                    }

                    return new PageInfo
                    {
                        Title = title,
                        IconHref = iconHref
                    };
                }
            }

            return null;
        }
    }
}
