/*
 * Decides whether a CJK-capable font asset can draw every code point of a name. The font is loaded
 * from Resources on first use and then cached. Well-formed surrogate pairs are combined into one
 * code point. A lone surrogate, an empty name or a missing font makes the answer false.
 */
using UnityEngine;
using UnityEngine.TextCore.Text;

namespace Assets.Project.UI.Scripts.Localization
{
    /// <summary>
    /// Checks that every character of a name has a glyph in the CJK-capable font loaded from Resources,
    /// letting the dynamic font add missing glyphs where it can.
    /// </summary>
    public static class CjkFontSupport
    {
        public const string ResourcePath = "Localization/CjkFont";
        private static FontAsset _font;

        public static bool SupportsName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (_font == null)
            {
                // A failed load leaves the field null, so the load is tried again on every later
                // call until it succeeds.
                _font = Resources.Load<FontAsset>(ResourcePath);
            }

            if (_font == null)
            {
                return false;
            }

            for (int i = 0; i < name.Length; i++)
            {
                uint codepoint = name[i];
                if (char.IsHighSurrogate(name[i]))
                {
                    if (i + 1 >= name.Length || !char.IsLowSurrogate(name[i + 1]))
                    {
                        return false;
                    }

                    // The pair is merged into one code point and the low half is skipped; for
                    // example, U+D840 followed by U+DC00 becomes 0x20000.
                    codepoint = ((uint)char.ConvertToUtf32(name[i], name[++i]));
                }
                else if (char.IsLowSurrogate(name[i]))
                {
                    return false;
                }

                // Only this font is searched, not its fallbacks, and a glyph it lacks may be added
                // to the dynamic atlas during the check.
                if (!_font.HasCharacter(codepoint, searchFallbacks: false, tryAddCharacter: true))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
