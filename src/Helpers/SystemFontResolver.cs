using System;
using System.IO;
using PdfSharp.Fonts;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// PdfSharp font resolver that maps common family names plus bold/italic
    /// to the Windows font file names and reads the font bytes from the
    /// system fonts folder, falling back to Arial.
    /// </summary>
    public class SystemFontResolver : IFontResolver
    {
        /// <summary>
        /// familyName must not be null, because it is lower-cased unconditionally.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Map common font names to their file names
            string lowerName = familyName.ToLowerInvariant();

            // Matching ignores case. Tahoma and unknown families keep bold but lose italic. For
            // example, a bold italic "Georgia" resolves to "arialbd".
            string faceName = lowerName switch
            {
                "arial" => isBold ? (isItalic ? "arialbi" : "arialbd") :
                          (isItalic ? "ariali" : "arial"),
                "times new roman" => isBold ? (isItalic ? "timesbi" : "timesbd") :
                                   (isItalic ? "timesi" : "times"),
                "courier new" => isBold ? (isItalic ? "courbi" : "courbd") :
                               (isItalic ? "couri" : "cour"),
                "verdana" => isBold ? (isItalic ? "verdanaz" : "verdanab") :
                            (isItalic ? "verdanai" : "verdana"),
                "tahoma" => isBold ? "tahomabd" : "tahoma",
                "segoe ui" => isBold ? (isItalic ? "segoeuiz" : "segoeuib") :
                             (isItalic ? "segoeuii" : "segoeui"),
                _ => isBold ? "arialbd" : "arial"
            };

            // PdfSharp later passes this face name back to GetFont as the file stem.
            return new FontResolverInfo(faceName);
        }

        /// <summary>
        /// The .ttf and .TTF files are tried first, then arial.ttf. When none exists the method
        /// returns null.
        /// </summary>
        public byte[] GetFont(string faceName)
        {
            string fontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string fontPath = Path.Combine(fontsFolder, $"{faceName}.ttf");

            if (File.Exists(fontPath))
            {
                return File.ReadAllBytes(fontPath);
            }

            // Fallback: try with .TTF extension (uppercase)
            fontPath = Path.Combine(fontsFolder, $"{faceName}.TTF");
            if (File.Exists(fontPath))
            {
                return File.ReadAllBytes(fontPath);
            }

            // If font not found, try arial as ultimate fallback
            fontPath = Path.Combine(fontsFolder, "arial.ttf");
            if (File.Exists(fontPath))
            {
                return File.ReadAllBytes(fontPath);
            }

            // No font file found
            return null;
        }
    }
}
