/*
 * Turns an SVG logo file or SVG text into a frozen WPF bitmap whose longest side is 3000 pixels.
 * Rasterise checks that the file exists and is within the size limit, then passes its text to
 * RasteriseText. RasteriseText first runs Sanitise to strip scripts, event attributes, animation
 * and non-local url or href references, then parses, resizes and draws the result with the Svg
 * library and decodes it again as a PNG frame. Every failure reaches the caller as a
 * ShowroomImageException, except cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace BRIREREL.Helpers
{
    public static class ShowroomSvgImporter
    {
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes; the error message divides back down and shows 5 MB.
        /// </summary>
        public const long MaxSvgBytes = 5L * 1024 * 1024;
        public const int TargetLongestSidePx = 3000;
        public static bool IsSvg(string path) =>
            string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The size check uses the length on disk before anything is read, so an oversized file is
        /// rejected without being loaded.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource Rasterise(string path)
        {
            FileInfo fileInfo = new(path);
            if (!fileInfo.Exists)
                throw new ShowroomImageException($"The file \"{fileInfo.Name}\" could not be found.");
            if (fileInfo.Length > MaxSvgBytes)
                throw new ShowroomImageException($"\"{fileInfo.Name}\" is too large for a logo (limit {MaxSvgBytes / 1024 / 1024} MB).");
            return RasteriseText(File.ReadAllText(path), fileInfo.Name);
        }

        /// <summary>
        /// Rasterises SVG source text to a bitmap, stretching the image so its longest
        /// side is exactly <see cref="TargetLongestSidePx"/>. Scaling up is deliberate,
        /// so a small logo never produces a tiny bitmap.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource RasteriseText(string svgText, string displayName = "the SVG")
        {
            try
            {
                // Sanitising happens before parsing, so the Svg library only sees the stripped
                // markup, encoded again as UTF-8 for its stream.
                string safeSvg = Sanitise(svgText);
                using MemoryStream stream = new(System.Text.Encoding.UTF8.GetBytes(safeSvg));
                Svg.SvgDocument document = Svg.SvgDocument.Open<Svg.SvgDocument>(stream);
                System.Drawing.SizeF source = document.GetDimensions();
                // NaN fails every comparison, so it needs its own test; zero or negative sizes are
                // rejected too.
                if (source.Width <= 0 || source.Height <= 0 || float.IsNaN(source.Width) || float.IsNaN(source.Height))
                    throw new ShowroomImageException($"\"{displayName}\" has no size, so it cannot be used.");
                // A viewBox is needed to know the picture's aspect ratio - without one the
                // renderer can treat the picture as having no fixed shape and stretch it.
                // Setting it to the declared size keeps the original proportions; an
                // explicit viewBox already in the file wins.
                if (document.ViewBox.Width <= 0 || document.ViewBox.Height <= 0)
                    document.ViewBox = new Svg.SvgViewBox(0, 0, source.Width, source.Height);
                // Example: a 200 × 100 picture gives stretch 3000 / 200 = 15, so width 3000 and
                // height 1500; a 6000 × 4000 one shrinks by 0.5 to 3000 × 2000.
                double stretch = TargetLongestSidePx / Math.Max(source.Width, source.Height);
                // Rounding can give 0 for an extremely thin picture, so each side is held at 1
                // pixel or more for the Bitmap constructor.
                int width = Math.Max(1, (int)Math.Round(source.Width * stretch));
                int height = Math.Max(1, (int)Math.Round(source.Height * stretch));
                // Rewriting the document size in pixels makes Draw fill the whole bitmap rather
                // than the declared size.
                document.Width = new Svg.SvgUnit(Svg.SvgUnitType.Pixel, width);
                document.Height = new Svg.SvgUnit(Svg.SvgUnitType.Pixel, height);
                using System.Drawing.Bitmap bitmap = new(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                document.Draw(bitmap);
                using MemoryStream png = new();
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                png.Position = 0;
                // OnLoad decodes all pixels now, so the frame stays valid after the using blocks
                // dispose the stream and bitmap.
                System.Windows.Media.Imaging.BitmapFrame frame = System.Windows.Media.Imaging.BitmapFrame.Create(png,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                // Freezing makes the frame read-only, so it can be handed to another thread.
                frame.Freeze();
                return frame;
            }
            catch (ShowroomImageException)
            {
                // Errors that already carry a readable message pass through rather than being
                // wrapped a second time.
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other failure, including a DOCTYPE rejected by Sanitise, is wrapped with the
                // display name and keeps the cause as the inner exception.
                throw new ShowroomImageException($"\"{displayName}\" could not be read as an SVG picture.", ex);
            }
        }

        /// <summary>
        /// Removes anything in the markup that could reach outside the drawing. Safety
        /// here comes from stripping, not from sandboxing the renderer.
        /// </summary>
        public static string Sanitise(string svgText)
        {
            // Prohibit makes a document carrying a DOCTYPE throw while loading, and with no
            // resolver nothing outside the string is fetched.
            XmlReaderSettings readerSettings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using XmlReader reader = XmlReader.Create(new StringReader(svgText), readerSettings);
            System.Xml.Linq.XDocument document = System.Xml.Linq.XDocument.Load(reader);
            // Nodes are collected into a list before removal because the tree cannot change while
            // it is being enumerated.
            document.DescendantNodes().OfType<System.Xml.Linq.XProcessingInstruction>().ToList().ForEach(p => p.Remove());
            // Names are matched by local name, ignoring case and namespace; removing an element
            // removes its whole subtree.
            string[] unsafeElements = ["script", "foreignObject", "iframe", "audio", "video", "animate", "set", "animateTransform", "animateMotion"];
            document.Descendants().Where(e => unsafeElements.Contains(e.Name.LocalName, StringComparer.OrdinalIgnoreCase)).ToList().ForEach(e => e.Remove());
            // The snapshot lets attributes and elements change inside the loop; elements removed
            // above are not in it.
            foreach (System.Xml.Linq.XElement element in document.Descendants().ToList())
            {
                foreach (System.Xml.Linq.XAttribute attribute in element.Attributes().ToList())
                {
                    string name = attribute.Name.LocalName;
                    string value = attribute.Value.Trim();
                    if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                        attribute.Remove();
                    else if (name == "href")
                    {
                        // Only the local name is compared, so a namespaced href such as xlink:href
                        // is judged the same way; it stays only if it points inside the document
                        // or carries embedded image data.
                        if (!value.StartsWith('#') && !value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                            attribute.Remove();
                    }
                    else if (name != "style" && value.Contains("url(", StringComparison.OrdinalIgnoreCase)
                                             && !IsOnlyLocalUrls(value))
                        attribute.Remove();
                }
                // An inline style can point outside a drawing just as readily, so any
                // remote reference is removed here, leaving purely local styles.
                var style = element.Attribute("style");
                // The url( rule in the loop skips style, leaving it to this check, which drops the
                // whole attribute rather than editing it.
                if (style != null && !IsOnlyLocalUrls(style.Value))
                    style.Remove();
                // Inside a style element only its text is blanked, leaving the element empty;
                // CDATA sections count as text nodes too.
                if (element.Name.LocalName == "style")
                {
                    foreach (System.Xml.Linq.XText text in element.Nodes().OfType<System.Xml.Linq.XText>().ToList())
                        if (text.Value.Contains("@import", StringComparison.OrdinalIgnoreCase) || !IsOnlyLocalUrls(text.Value))
                            text.Value = "";
                }
            }
            // DisableFormatting writes the tree back without added indentation or line breaks.
            return document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Checks every url( occurrence, ignoring case; text with none returns true. For
        /// "fill:url('#g')" the reference after skipping spaces and quotes starts with #, so it
        /// passes, while a url( followed by http fails at once.
        /// </summary>
        private static bool IsOnlyLocalUrls(string text)
        {
            int index = 0;
            while ((index = text.IndexOf("url(", index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                string reference = text[(index + 4)..].TrimStart(' ', '\'', '"');
                if (!reference.StartsWith('#') && !reference.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                    return false;
                index += 4;
            }
            return true;
        }
    }
}
