using System;
using System.Drawing;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// WPF canvas → raster.
    /// </summary>
    public static class CanvasToBitmapConverter
    {
        /// <summary>
        /// Renders a WPF <see cref="Canvas"/> to a stream-backed GDI+
        /// <see cref="Bitmap"/> for the print pipeline: PNG-encodes the visual
        /// (after a forced Measure/Arrange/UpdateLayout) and decodes it into the
        /// returned <see cref="Bitmap"/>.
        /// </summary>
        /// <param name="canvas">The live WPF canvas to rasterise.</param>
        /// <param name="targetDpi">Resolution of the raster in dots per inch
        /// (default 300).</param>
        /// <param name="forcePhysicalSizeMm">Override size in millimetres —
        /// when set, the raster is sized in PIXELS at <paramref name="targetDpi"/>
        /// directly rather than scaled from the on-screen 96-dpi logical size,
        /// so the output has the exact target dimensions regardless of how the
        /// canvas is zoomed on screen.</param>
        /// <returns>The rendered bitmap, or <c>null</c> when the canvas is
        /// <c>null</c> or has no width or height.</returns>
        public static Bitmap RenderCanvasToBitmap(Canvas canvas, double targetDpi = 300, (double WidthMm, double HeightMm)? forcePhysicalSizeMm = null)
        {
            // A zero-size canvas has nothing to draw, so null is returned before any layout or
            // bitmap work.
            if (canvas is null || canvas.ActualWidth == 0 || canvas.ActualHeight == 0)
            {
                return null;
            }

            var width = canvas.ActualWidth;
            var height = canvas.ActualHeight;

            // Layout is forced at the current size so that pending changes are applied before
            // Render reads the visual tree.
            canvas.Measure(new System.Windows.Size(width, height));
            canvas.Arrange(new System.Windows.Rect(new System.Windows.Size(width, height)));
            canvas.UpdateLayout();

            int renderWidth, renderHeight;
            if (forcePhysicalSizeMm.HasValue)
            {
                // Pixel size derived from the target's physical mm dimensions at the
                // requested DPI. (1 mm = 1/25.4 inch.)
                renderWidth = (int)Math.Round(forcePhysicalSizeMm.Value.WidthMm * targetDpi / 25.4);
                renderHeight = (int)Math.Round(forcePhysicalSizeMm.Value.HeightMm * targetDpi / 25.4);
            }
            else
            {
                // Canvas logical width is at 96 DPI — scale to the requested targetDpi.
                renderWidth = (int)(width * targetDpi / 96);
                renderHeight = (int)(height * targetDpi / 96);
            }

            // Passing targetDpi makes WPF scale its 96-dpi units by targetDpi / 96 into this pixel
            // buffer.
            var renderTargetBitmap = new RenderTargetBitmap(
                renderWidth, renderHeight,
                targetDpi, targetDpi,
                PixelFormats.Pbgra32);

            renderTargetBitmap.Render(canvas);

            // PNG is lossless, so the round trip into GDI+ keeps colour and alpha exact.
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            // GDI+ keeps reading a stream-backed bitmap, so the stream stays open for the bitmap's life.
            var ms = new MemoryStream();
            pngEncoder.Save(ms);
            ms.Position = 0;
            return new Bitmap(ms);
        }
    }
}
