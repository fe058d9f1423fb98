using Svg;
using PdfSharp.Drawing;
using System;
using System.IO;
using System.Drawing.Imaging;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// Helper class for rendering SVG character files into PDFsharp XGraphics
    /// </summary>
    public static class SvgCharacterPdfHelper
    {
        /// <summary>
        /// x, y, width and height are in points, with (x, y) as the top-left of the character cell.
        /// </summary>
        public static void RenderCharacter(
            XGraphics gfx,
            char character,
            double x,
            double y,
            double heightPt,
            double widthPt,
            string fontStyle)
        {
            try
            {
                var svgFileName = GetSvgFileName(character);
                // fontStyle is used unchanged as the folder name, so it must match the folder
                // under Assets/Characters exactly, including case on case-sensitive file systems.
                var svgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, 
                    "Assets", "Characters", fontStyle, svgFileName);

                // A missing file draws an outline box; any other failure draws a filled box, so
                // the two cases look different on the page.
                if (!File.Exists(svgPath))
                {
                    // Fallback defensive
                    gfx.DrawRectangle(XPens.Black, x, y, widthPt, heightPt);
                    return;
                }

                var svgDoc = SvgDocument.Open(svgPath);
                var scaleX = widthPt / svgDoc.Width.Value;
                var scaleY = heightPt / svgDoc.Height.Value;
                
                // Render SVG to bitmap at high resolution
                int bmpWidth = Math.Max(1, (int)(widthPt * 4));  // 4x resolution for quality
                int bmpHeight = Math.Max(1, (int)(heightPt * 4));
                using (var bitmap = svgDoc.Draw(bmpWidth, bmpHeight))
                {
                    // Save the bitmap to memory as PNG
                    using (var stream = new MemoryStream())
                    {
                        // The PNG round trip turns the System.Drawing bitmap into something XImage
                        // can load.
                        bitmap.Save(stream, ImageFormat.Png);
                        stream.Position = 0;

                        // Load as XImage for PDFsharp; the page keeps its own copy once drawn
                        using var xImage = XImage.FromStream(stream);
                        
                        // Draw scaled to target bounds
                        gfx.DrawImage(xImage, x, y, widthPt, heightPt);
                    }
                }
            }
            catch (Exception)
            {
                // Fallback on error
                gfx.DrawRectangle(XBrushes.Black, x, y, widthPt, heightPt);
            }
        }

        private static string GetSvgFileName(char character)
        {
            // Any other character maps to a file named after itself, such as "A.svg".
            return character switch
            {
                ' ' => "space.svg",
                '.' => "dot.svg",
                '-' => "dash.svg",
                _ => $"{character}.svg"
            };
        }
    }
}
