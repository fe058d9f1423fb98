using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Svg;

namespace BRIREREL.Helpers
{
    // Helper class to load and render SVG character outlines
    public static class SvgCharacterHelper
    {
        private static readonly Dictionary<string, SvgDocument> _svgCache = new();
        private static readonly object _cacheLock = new();
        /// <summary>
        /// This is set before the diagnostics run, so they run at most once per process.
        /// </summary>
        private static bool _diagnosticsRun = false;

        // Get SVG document for a character
        public static SvgDocument? GetCharacterSvg(char character, string fontType = "Standard")
        {
            // The key is upper-cased, so 'a' and 'A' share one document and one resource.
            char upper = char.ToUpper(character);
            string cacheKey = $"{fontType}_{upper}";

            // The lock covers loading as well as lookup, so two threads never load the same
            // character at once. The cached document is one shared instance.
            lock (_cacheLock)
            {
                // Check cache first
                if (_svgCache.TryGetValue(cacheKey, out var cachedSvg))
                    return cachedSvg;

                // Load and cache SVG
                try
                {
                    if (!_diagnosticsRun)
                    {
                        _diagnosticsRun = true;
                        DiagnoseEmbeddedResources();
                    }

                    System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();

                    // Correct embedded resource naming with folder path
                    string svgFileName = $"{upper}.svg";
                    string resourceName = $"BRIREREL.Assets.Characters.{fontType}.{svgFileName}";

                    using Stream? stream = asm.GetManifestResourceStream(resourceName);
                    // Missing resources are not cached, so each later request for the same
                    // character repeats the lookup.
                    if (stream == null)
                    {
                        // Fallback: Case-insensitive lookup of the resource name
                        string? fallback = asm.GetManifestResourceNames().FirstOrDefault(r => r.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
                        if (fallback != null)
                        {
                            using Stream? fallbackStream = asm.GetManifestResourceStream(fallback);
                            if (fallbackStream != null)
                            {
                                SvgDocument fallbackSvg = SvgDocument.Open<SvgDocument>(fallbackStream);
                                _svgCache[cacheKey] = fallbackSvg;
                                return fallbackSvg;
                            }
                        }
                        return null;
                    }

                    SvgDocument svg = SvgDocument.Open<SvgDocument>(stream);
                    _svgCache[cacheKey] = svg;
                    return svg;
                }
                catch (Exception)
                {
                    // A load failure is not cached either, so it is retried on the next call.
                    return null;
                }
            }
        }

        // Render a character using SVG to System.Drawing graphics
        public static void RenderCharacter(Graphics g, char character, float x, float y, float heightMm, float widthMm, string fontType = "Standard")
        {
            // Load character SVG
            SvgDocument? svg = GetCharacterSvg(character, fontType);
            if (svg == null)
                return;

            // Save graphics state; it is restored even when drawing throws
            System.Drawing.Drawing2D.GraphicsState state = g.Save();
            try
            {
                // Translate to character position
                g.TranslateTransform(x, y);

                // Scale SVG to character size
                float scaleX = widthMm / svg.Width.Value;
                float scaleY = heightMm / svg.Height.Value;
                g.ScaleTransform(scaleX, scaleY);

                // Render SVG paths to graphics
                svg.Draw(g);
            }
            catch (Exception)
            {
                // Silently skip the character if SVG rendering fails
            }
            finally
            {
                // Restore graphics state
                g.Restore(state);
            }
        }

        // Get path outline for a character - path extraction is not supported, so the outline is always empty
        public static System.Drawing.Drawing2D.GraphicsPath GetCharacterPath(char character, float heightMm, float widthMm, string fontType = "Standard")
        {
            // The document is still loaded here, so it is cached even though an empty path is
            // returned.
            SvgDocument? svg = GetCharacterSvg(character, fontType);
            if (svg == null)
                return new System.Drawing.Drawing2D.GraphicsPath();

            try
            {
                return new System.Drawing.Drawing2D.GraphicsPath();
            }
            catch (Exception)
            {
                return new System.Drawing.Drawing2D.GraphicsPath();
            }
        }

        // Clear cached SVG documents
        public static void ClearCache()
        {
            // After clearing, the next request reloads from the embedded resources.
            lock (_cacheLock)
            {
                _svgCache.Clear();
            }
        }

        // Distinguish initialization failure from missing assets while diagnosing font laser cutting
        private static void DiagnoseEmbeddedResources()
        {
            try
            {
                string[] names = System.Reflection.Assembly
                    .GetExecutingAssembly()
                    .GetManifestResourceNames();

                string[] svgResources = names.Where(n => n.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)).ToArray();
                int standard = svgResources.Count(r => r.Contains("Standard"));
                int motorcycle = svgResources.Count(r => r.Contains("Motorcycle"));
            }
            catch (Exception)
            {
                // Silently fail in production
            }
        }

        // Validate that character resources are properly embedded - silent in production
        public static bool ValidateResources()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string[] names = asm.GetManifestResourceNames();
                
                // Count SVG resources
                int svgCount = names.Count(n => n.EndsWith(".svg", StringComparison.OrdinalIgnoreCase));
                
                // This counts every embedded .svg in the assembly, whichever folder it sits in.
                return svgCount >= 36; // Should have both Standard and Motorcycle sets
            }
            catch
            {
                return false;
            }
        }
    }
}
