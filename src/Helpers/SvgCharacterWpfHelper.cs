using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Svg;

namespace BRIREREL.Helpers
{
    // WPF wrapper for SVG character geometry - converts Svg paths to Geometry for WPF rendering
    public static class SvgCharacterWpfHelper
    {
        private static readonly Dictionary<string, Geometry> _geometryCache = new();
        private static readonly object _cacheLock = new();

        // Get WPF Geometry for a character from SVG
        public static Geometry? GetCharacterGeometry(char character, string fontType = "Standard")
        {
            // As in SvgCharacterHelper, case is folded, and the font type forms part of both the
            // key and the resource name.
            char upper = char.ToUpper(character);
            string cacheKey = $"{fontType}_{upper}";

            lock (_cacheLock)
            {
                // Check cache first
                if (_geometryCache.TryGetValue(cacheKey, out var cachedGeom))
                    return cachedGeom;

                try
                {
                    // Correct embedded resource naming with folder path
                    string svgFileName = $"{upper}.svg";
                    string resourceName = $"BRIREREL.Assets.Characters.{fontType}.{svgFileName}";

                    Assembly asm = Assembly.GetExecutingAssembly();
                    using Stream? stream = asm.GetManifestResourceStream(resourceName);
                    
                    // Fallback: Case-insensitive lookup of the resource name
                    if (stream == null)
                    {
                        string? fallback = asm.GetManifestResourceNames().FirstOrDefault(r => r.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
                        if (fallback != null)
                        {
                            using Stream? fallbackStream = asm.GetManifestResourceStream(fallback);
                            if (fallbackStream != null)
                            {
                                SvgDocument fallbackSvg = SvgDocument.Open<SvgDocument>(fallbackStream);
                                Geometry? fallbackGeometry = ConvertSvgToGeometry(fallbackSvg);
                                if (fallbackGeometry != null)
                                {
                                    // Geometry is frozen before caching, so the one shared
                                    // instance can be used from any thread and cannot be changed
                                    // by a caller.
                                    fallbackGeometry.Freeze();
                                    _geometryCache[cacheKey] = fallbackGeometry;
                                }
                                return fallbackGeometry;
                            }
                        }
                        // A null result is never cached, so a character that has no geometry is
                        // looked up again on every call.
                        return null;
                    }

                    SvgDocument svg = SvgDocument.Open<SvgDocument>(stream);

                    // Convert Svg paths to WPF Geometry
                    Geometry? geometry = ConvertSvgToGeometry(svg);
                    
                    // Cache the geometry
                    if (geometry != null)
                    {
                        geometry.Freeze();
                        _geometryCache[cacheKey] = geometry;
                    }

                    return geometry;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        // Convert SVG document to WPF Geometry from the document's path data
        private static Geometry? ConvertSvgToGeometry(SvgDocument svgDoc)
        {
            try
            {
                using (Svg.ISvgRenderer svgRenderer = Svg.SvgRenderer.FromNull())
                {
                    // Create a bitmap to draw on
                    using System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(
                        (int)svgDoc.Width.Value,
                        (int)svgDoc.Height.Value);
                    
                    using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bmp))
                    {
                        // Extract path data from SVG document
                        string? pathData = ConvertSvgToPathData(svgDoc);
                        
                        if (!string.IsNullOrEmpty(pathData))
                        {
                            return Geometry.Parse(pathData);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - geometry will not be available
            }

            return null;
        }

        // Path data extraction is not supported, so no path data is returned
        private static string? ConvertSvgToPathData(SvgDocument svgDoc)
        {
            return null;
        }

        // Render a character as WPF geometry to a drawing context
        public static void RenderCharacter(DrawingContext dc, char character, double x, double y, double heightPx, double widthPx, string fontType = "Standard")
        {
            Geometry? geometry = GetCharacterGeometry(character, fontType);
            if (geometry == null)
                return;

            // Calculate scaling to fit desired size
            Rect bounds = geometry.Bounds;
            double scaleX = widthPx / bounds.Width;
            double scaleY = heightPx / bounds.Height;

            // Create transform
            TransformGroup transformGroup = new();
            // The scale is applied before the translation, so x and y stay in output pixels and
            // are not scaled.
            transformGroup.Children.Add(new ScaleTransform(scaleX, scaleY));
            transformGroup.Children.Add(new TranslateTransform(x, y));

            // Apply transform to geometry
            Geometry transformedGeometry = geometry.Clone();
            transformedGeometry.Transform = transformGroup;

            dc.DrawGeometry(System.Windows.Media.Brushes.Black, null, transformedGeometry);
        }

        // Render character as bitmap (alternative approach for better quality)
        public static void RenderCharacterAsBitmap(DrawingContext dc, char character, double x, double y, double heightPx, double widthPx, string fontType = "Standard")
        {
            try
            {
                // This reuses SvgCharacterHelper's cached document rather than the geometry cache
                // in this class.
                SvgDocument? svg = SvgCharacterHelper.GetCharacterSvg(character, fontType);
                if (svg == null)
                    return;

                // Render SVG directly to bitmap
                int width = (int)widthPx;
                int height = (int)heightPx;

                using (System.Drawing.Bitmap bitmap = new(width, height))
                {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        // Clearing to transparent keeps whatever is already drawn underneath
                        // visible around the letter.
                        g.Clear(System.Drawing.Color.Transparent);
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                        // Calculate scaling
                        float scaleX = width / svg.Width.Value;
                        float scaleY = height / svg.Height.Value;

                        g.ScaleTransform(scaleX, scaleY);
                        svg.Draw(g);
                    }

                    // Convert Bitmap to WPF ImageSource
                    IntPtr handle = bitmap.GetHbitmap();
                    try
                    {
                        BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                            handle,
                            IntPtr.Zero,
                            Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());

                        // Draw to DrawingContext
                        dc.DrawImage(bitmapSource, new Rect(x, y, widthPx, heightPx));
                    }
                    finally
                    {
                        // Clean up handle
                        DeleteObject(handle);
                    }
                }
            }
            catch (Exception)
            {
                // High-quality rendering failed - silently continue
            }
        }

        // P/Invoke to delete GDI object
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        // Clear geometry cache
        public static void ClearCache()
        {
            lock (_cacheLock)
            {
                _geometryCache.Clear();
            }
        }
    }
}
