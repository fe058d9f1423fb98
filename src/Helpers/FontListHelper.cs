using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// Printable font enumeration for the canvas UI. Two catalogues:
    ///
    /// - <see cref="GetPrintableFontFamilies"/>: WPF families that also exist in
    ///   GDI+, matched by name.
    /// - <see cref="GetShowroomFontFamilies"/>: cached list of the WPF system
    ///   families that can actually draw text.
    /// </summary>
    public static class FontListHelper
    {
        private static readonly object ShowroomFontLock = new object();
        private static List<FontFamily> _showroomFonts;

        /// <summary>
        /// Font families that are both rasterisable by WPF and printable by GDI+/PDF:
        /// the intersection of System.Windows.Media.Fonts with the installed GDI+ families,
        /// ordered by name. Returns [] if the intersection is empty.
        /// </summary>
        public static List<FontFamily> GetPrintableFontFamilies()
        {
            // A WPF family is kept only when its Source equals a GDI+ family name, ignoring case.
            var gdiFamilies = new HashSet<string>(
                System.Drawing.FontFamily.Families.Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);

            // This sort uses the default comparer, while GetShowroomFontFamilies sorts ignoring
            // case. The two lists can therefore order names differently.
            return Fonts.SystemFontFamilies
                .Where(f => gdiFamilies.Contains(f.Source))
                .OrderBy(f => f.Source)
                .ToList();
        }

        /// <summary>
        /// Lazily enumerate the WPF system font families, FILTERED by
        /// <see cref="CanDrawText"/> and ordered by name.
        ///
        /// Cached on first call — the font set is fixed for the life of the process.
        /// </summary>
        public static List<FontFamily> GetShowroomFontFamilies()
        {
            // The lazy cache is filled under a lock so concurrent callers
            // share one list.
            lock (ShowroomFontLock) {
            // Every caller receives the same cached list instance, so a change made by one caller
            // is seen by all.
            return _showroomFonts ??= Fonts.SystemFontFamilies
                .Where(CanDrawText)
                .OrderBy(f => f.Source, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            }
        }

        /// <summary>
        /// True when the family's glyph typeface yields a non-empty outline for
        /// at least one of the sample characters "Aa0". Symbol fonts are also
        /// checked at their private-use code points (0xF000 + character).
        /// </summary>
        public static bool CanDrawText(FontFamily family)
        {
            try
            {
                Typeface tf = new Typeface(
                    family,
                    FontStyles.Normal,
                    FontWeights.Normal,
                    FontStretches.Normal);

                // A family with no glyph typeface for the normal face is treated as unable to
                // draw.
                if (!tf.TryGetGlyphTypeface(out GlyphTypeface glyphs))
                {
                    return false;
                }

                int drawable = 0;
                foreach (char ch in "Aa0")
                {
                    // Once HasGlyph passes, the 0xF000 lookup below cannot miss. That lookup is
                    // reached only for symbol fonts that map the private-use code.
                    if (!HasGlyph(glyphs, ch)) continue;

                    // For 'A' (0x41) the private-use code is 0xF041. For 0x41, 0xF000 | ch equals
                    // 0xF000 + ch.
                    ushort index = glyphs.CharacterToGlyphMap.TryGetValue(ch, out var direct)
                        ? direct
                        : glyphs.CharacterToGlyphMap[0xF000 | ch];
                    // A glyph with empty or zero-area bounds draws nothing, for example a font
                    // that maps letters to blanks.
                    Geometry outline = glyphs.GetGlyphOutline(index, 100, 100);
                    if (!outline.Bounds.IsEmpty && outline.Bounds.Width > 0 && outline.Bounds.Height > 0)
                        drawable++;
                }

                // One drawable sample is enough, so a font with only digits still passes.
                return drawable > 0;
            }
            catch (Exception ex) when (
                ex is IOException
                || ex is NotSupportedException
                || ex is ArgumentException
                || ex is InvalidOperationException
                || ex is COMException
                || ex is FileFormatException
                || ex is KeyNotFoundException)
            {
                // Only the listed exception types mark a family as undrawable. Any other exception
                // propagates to the caller.
                return false;
            }
        }

        private static bool HasGlyph(GlyphTypeface glyphs, char c)
        {
            return glyphs.CharacterToGlyphMap.ContainsKey(c)
                || (glyphs.Symbol && glyphs.CharacterToGlyphMap.ContainsKey(0xF000 | c));
        }
    }
}
