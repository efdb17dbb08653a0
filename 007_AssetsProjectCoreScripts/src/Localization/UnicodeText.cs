/*
 * Measures and cuts strings by text elements from StringInfo, which are user-perceived characters,
 * rather than UTF-16 code units. It also checks surrogate pairing, steps over rich-text tags, and
 * clamps rich text to a visible length while keeping tags balanced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Assets.Project.Core.Scripts.Localization
{
    public static class UnicodeText
    {
        public static int Length(string text)
        {
            // A letter with a combining accent, or a surrogate pair, counts as one.
            return string.IsNullOrEmpty(text) ? 0 : StringInfo.ParseCombiningCharacters(text).Length;
        }

        public static string Take(string text, int count)
        {
            if (string.IsNullOrEmpty(text) || count <= 0)
            {
                return string.Empty;
            }

            int[] indices = StringInfo.ParseCombiningCharacters(text);
            // indices[count] is where element number count starts, so the cut lands just before
            // it; e.g. e plus a combining accent then x, taking 1, keeps the first two chars.
            return count >= indices.Length ? text : text.Substring(0, indices[count]);
        }

        public static bool IsWellFormed(string text)
        {
            // Null counts as well-formed; false means an unpaired high or low surrogate.
            if (text == null)
            {
                return true;
            }

            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsHighSurrogate(text[i]))
                {
                    if (++i >= text.Length || !char.IsLowSurrogate(text[i]))
                    {
                        return false;
                    }
                }
                else if (char.IsLowSurrogate(text[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public static int NextRichTextBoundary(string text, int offset)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            // Skips any tags starting at offset, then steps over one text element. An unclosed <
            // is treated as text, a negative offset starts at 0, and a position past the end gives
            // text.Length.
            int index = Math.Max(0, offset);
            while (index < text.Length && text[index] == '<')
            {
                int close = text.IndexOf('>', index);
                if (close < 0)
                {
                    break;
                }
                index = close + 1;
            }

            return index >= text.Length ? text.Length : index + StringInfo.GetNextTextElement(text, index).Length;
        }

        public static string ClampRichText(string text, int maxElements, out bool clipped)
        {
            StringBuilder kept = new StringBuilder();
            List<string> open = new List<string>();
            int cursor = 0;
            int elements = 0;
            while (cursor < text.Length)
            {
                if (text[cursor] == '<')
                {
                    int close = text.IndexOf('>', cursor);
                    if (close >= 0)
                    {
                        string tag = text.Substring(cursor + 1, close - cursor - 1).Trim();
                        bool closing = tag.StartsWith("/", StringComparison.Ordinal);
                        // The tag name is the lowercased part before =, a space or /; e.g.
                        // color=#fff gives color.
                        string name = (closing ? tag.Substring(1) : tag).Split(new[] { '=', ' ', '/' })[0].ToLowerInvariant();
                        if (closing)
                        {
                            // A closing tag also drops any tags opened after its match; a closing
                            // tag with no match is still copied.
                            int found = open.LastIndexOf(name);
                            if (found >= 0)
                            {
                                open.RemoveRange(found, open.Count - found);
                            }
                        }
                        else if (!tag.EndsWith("/", StringComparison.Ordinal) && name != "br" && name != "sprite"
                                 && name != "space" && name != "page" && name != "alpha" && name.Length > 0 && name[0] != '#')
                        {
                            // Only names outside that list are kept to be closed on a cut;
                            // self-closing tags and names starting with # are not.
                            open.Add(name);
                        }
                        // Tags are always copied and never count toward maxElements, even after
                        // the limit is reached.
                        kept.Append(text, cursor, close - cursor + 1);
                        cursor = close + 1;
                        continue;
                    }
                }

                if (elements >= maxElements)
                {
                    break;
                }
                string element = StringInfo.GetNextTextElement(text, cursor);
                kept.Append(element);
                cursor += element.Length;
                elements++;
            }

            // Trailing tags are still copied after the last kept element, so text ending only in
            // tags is not clipped; e.g. <b>Hello</b> with 5 is returned unchanged, and with 3
            // gives <b>Hel…</b>.
            clipped = cursor < text.Length;
            if (!clipped)
            {
                return text;
            }
            kept.Append('…');
            // Open tags are closed innermost first so the clipped markup stays nested.
            for (int i = open.Count - 1; i >= 0; i--)
            {
                kept.Append("</").Append(open[i]).Append('>');
            }
            return kept.ToString();
        }
    }
}
