using System.Drawing;
using PdfSharp.Drawing;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// The WPF-free part of ColourHelper: the PDF colour, which the export needs without WPF.
    /// </summary>
    public static partial class ColourHelper
    {
        /// <summary>
        /// This fallback is substituted for null or whitespace before parsing, so those inputs
        /// never reach the catch.
        /// </summary>
        private const string DefaultHex = "#000000";

        /// <summary>
        /// PdfSharp colour for the PDF-export pipeline. GDI+'s ColorTranslator is
        /// reused for parsing; the alpha channel is dropped.
        /// </summary>
        /// <param name="hex">"#RRGGBB" (or ARGB) designer colour; null/empty
        /// and malformed values fall back to black.</param>
        /// <returns>The parsed <see cref="XColor"/>, or <see cref="XColors.Black"/>
        /// when translation throws.</returns>
        public static XColor ToXColor(string hex)
        {
            try
            {
                var c = ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(hex) ? DefaultHex : hex);
                // XColor is built from RGB only. A half-transparent "#AARRGGBB" colour therefore
                // exports opaque, while the preview and the raster keep its alpha.
                return XColor.FromArgb(c.R, c.G, c.B);
            }
            catch
            {
                return XColors.Black;
            }
        }
    }
}
