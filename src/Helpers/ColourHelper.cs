using System.Drawing;
using WpfBrush = System.Windows.Media.SolidColorBrush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// The canvas text and shapes speak three colour dialects — WPF brush for the
    /// on-screen preview, GDI+ for the print raster, PdfSharp for the PDF export —
    /// and the stored value is a "#RRGGBB" string (optionally "#AARRGGBB").
    /// Conversions are deliberately forgiving: a bad string degrades to black
    /// rather than failing a render mid-print.
    /// </summary>
    public static partial class ColourHelper
    {
        /// <summary>
        /// WPF brush for the on-screen preview canvas.
        /// </summary>
        /// <param name="hex">"#RRGGBB" (or ARGB) designer colour; null/empty
        /// and malformed values fall back to black.</param>
        /// <returns>A <see cref="WpfBrush"/> in the parsed colour,
        /// or <see cref="WpfBrushes.Black"/> when parsing throws.</returns>
        public static WpfBrush ToMediaBrush(string hex)
        {
            try
            {
                // Besides hex, the parser also accepts colour names such as "Red".
                return new WpfBrush((WpfColor)WpfColorConverter.ConvertFromString(
                    string.IsNullOrWhiteSpace(hex) ? DefaultHex : hex));
            }
            catch
            {
                // Any parse failure ends here as black, whatever the exception type.
                return WpfBrushes.Black;
            }
        }

        /// <summary>
        /// GDI+ colour for the print-raster pipeline.
        /// </summary>
        /// <param name="hex">"#RRGGBB" (or ARGB) designer colour; null/empty
        /// and malformed values fall back to black.</param>
        /// <returns>The parsed <see cref="Color"/>, or <see cref="Color.Black"/>
        /// when translation throws.</returns>
        public static Color ToGdiColor(string hex)
        {
            try
            {
                return ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(hex) ? DefaultHex : hex);
            }
            catch
            {
                return Color.Black;
            }
        }
    }
}
