using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BRIREREL.Models.Showroom;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace BRIREREL.Helpers;

/// <summary>Everything needed to print one showroom page.</summary>
public sealed record ShowroomPrintSettings(
    string PrinterName,
    float OffsetXmm,
    float OffsetYmm,
    float WidthScaleMm,
    float HeightScaleMm,
    bool Mirrored);

/// <summary>
/// Turns a showroom page into ink on the printer at the printer's own resolution.
///
/// The page is drawn into a 24-bit bitmap flattened onto white and handed to the printer as it is.
/// The bitmap is made at the printer's DPI, so one pixel is one printer dot: text stays as crisp
/// as the printer can manage, and nothing is resampled between layout and ink.
/// </summary>
public static class ShowroomPrintHelper
{
    /// <summary>
    /// The printer driver accepts up to this many millimetres on either axis.
    /// </summary>
    public const int MaxPaperMm = 3000;

    /// <summary>Refuse bitmaps bigger than this rather than exhaust memory.</summary>
    public const long MaxPixels = 250_000_000;

    /// <summary>
    /// Most pixels rendered at a time. A page at high resolution is far too big to build in one
    /// go, so it is rendered in strips of about this size.
    /// </summary>
    private const int BandPixels = 16_000_000;

    /// <summary>The page size in whole millimetres - the size the printer driver is given.</summary>
    public static (int Width, int Height) PaperSizeMm(ShowroomDocument doc) =>
        ((int)Math.Round(doc.WidthMm, MidpointRounding.AwayFromZero),
         (int)Math.Round(doc.HeightMm, MidpointRounding.AwayFromZero));

    /// <summary>Null when the page can be printed, otherwise why it cannot.</summary>
    public static string? CheckPrintable(ShowroomDocument doc)
    {
        // Halves round up, so 0.5 mm becomes 1. Anything under 0.5 becomes 0 and is refused as
        // having no size.
        var (width, height) = PaperSizeMm(doc);
        if (width < 1 || height < 1)
            return "The design has no size.";
        if (width > MaxPaperMm || height > MaxPaperMm)
            return $"This design is too large to print. The printer driver accepts up to {MaxPaperMm} mm in each direction.";
        return null;
    }

    /// <summary>The bitmap size for a page at a printer's resolution.</summary>
    public static (int Width, int Height) BitmapSizePx(int paperWidthMm, int paperHeightMm, int dpi)
    {
        // Fractions of a pixel are dropped. 210 mm at 300 DPI is 210 × 11.811 = 2480.3, which
        // gives 2480.
        var perMm = dpi / 25.4f;
        return ((int)(paperWidthMm * perMm), (int)(paperHeightMm * perMm));
    }

    /// <summary>
    /// Renders a page to the named printer.
    ///
    /// Everything that can be checked is settled first: the page size, whether the printer is
    /// installed and available, and whether the bitmap fits in memory. A job that does not start
    /// (for example one cancelled in a Save dialog) is reported as an error.
    /// </summary>
    public static async Task PrintAsync(
        ShowroomDocument doc, ShowroomRenderer.ImageResolver? resolver, ShowroomPrintSettings settings)
    {
        var problem = CheckPrintable(doc);
        if (problem is not null)
            throw new ShowroomPrintException(problem);

        var (paperWidth, paperHeight) = PaperSizeMm(doc);
        var info = PrinterHelper.GetAllPrintersInfo(paperWidth, paperHeight)
            .FirstOrDefault(p => string.Equals(p.Name, settings.PrinterName, StringComparison.OrdinalIgnoreCase));

        // An unmatched or unnamed entry is treated as not installed.
        if (string.IsNullOrEmpty(info.Name))
            throw new ShowroomPrintException($"The printer \"{settings.PrinterName}\" is not installed on this PC.");

        // The printer's resolution is read from it. Without that there is no way to make a
        // bitmap it can use directly.
        if (!info.IsAvailable || info.DpiX <= 0)
        {
            // An empty message from the driver is replaced so the sentence still reads.
            var reason = string.IsNullOrWhiteSpace(info.ErrorMessage) ? "it did not respond" : info.ErrorMessage;
            throw new ShowroomPrintException($"The printer \"{settings.PrinterName}\" is not available: {reason}.");
        }

        // Only the horizontal resolution is used, for both axes.
        var (widthPx, heightPx) = BitmapSizePx(paperWidth, paperHeight, info.DpiX);
        // The product is taken as long because two large ints can overflow before the limit is
        // compared.
        if ((long)widthPx * heightPx > MaxPixels)
            throw new ShowroomPrintException(
                $"This design is too large to print at this printer's resolution ({info.DpiX} DPI). Make the design smaller.");

        // WPF rendering runs on its own STA thread; the blocking print call runs on the thread pool.
        using var image = await StaThread.Run(() => RenderForPrinter(doc, widthPx, heightPx, info.DpiX, resolver, settings.Mirrored));

        // A false result means no job began. It is turned into an error so the caller never
        // assumes ink.
        if (!await Task.Run(() => PrinterHelper.PrintBitmap(
                image, settings.PrinterName, paperWidth, paperHeight,
                settings.OffsetXmm, settings.OffsetYmm,
                settings.WidthScaleMm, settings.HeightScaleMm)))
        {
            throw new ShowroomPrintException(
                $"The print job to \"{settings.PrinterName}\" did not start. It may have been " +
                "cancelled (for example in a Save dialog), or the printer refused it. Nothing was printed.");
        }
    }

    /// <summary>
    /// Draws a page at the printer's own size, one pixel per printer dot, flattened onto white.
    ///
    /// Mirroring is applied to the finished image rather than by the drawing context.
    /// </summary>
    public static Bitmap RenderForPrinter(
        ShowroomDocument doc, int widthPx, int heightPx, int dpi,
        ShowroomRenderer.ImageResolver? resolver, bool mirrored)
    {
        // 24bpp, set at the printer's resolution so the dots and the pixels are the same thing.
        var bmp = new Bitmap(widthPx, heightPx, PixelFormat.Format24bppRgb);
        try
        {
            bmp.SetResolution(dpi, dpi);

            // Rendered in strips, but cut so every strip is a whole number of pixels on the
            // drawing context's own grid.
            var cut = dpi / Gcd(dpi, 96);
            // A strip's height is a multiple of cut, so its top always lands on a whole DIP. At
            // 600 DPI, Gcd(600, 96) = 24 and cut = 25, and 25 rows are exactly 4 DIPs. For a
            // 4960-pixel-wide page, 16,000,000 / 4960 = 3225 rows. Math.Max keeps a strip at least
            // cut rows tall on very wide pages.
            var band = Math.Max(cut, BandPixels / widthPx / cut * cut);

            // One scan line of printer-ready pixels, reused for every line.
            var line = new byte[widthPx * 3];

            for (var top = 0; top < heightPx; top += band)
            {
                var bandHeight = Math.Min(band, heightPx - top);

                var visual = new DrawingVisual();
                using (var ctx = visual.RenderOpen())
                {
                    // Each strip draws the whole page, shifted so that the part being printed lands
                    // at the top of the strip. Everything stays in the same place on the page.
                    ctx.PushTransform(new TranslateTransform(0, -top * 96.0 / dpi));
                    // Layout runs at 96 DIPs per millimetre-inch ratio, while detail is chosen for
                    // the printer's own dots.
                    ShowroomRenderer.Render(doc, ctx, 96 / 25.4,
                        new ShowroomRenderOptions { Images = resolver, DevicePixelsPerMm = dpi / 25.4 });
                    ctx.Pop();
                }

                var rendered = new RenderTargetBitmap(widthPx, bandHeight, dpi, dpi, PixelFormats.Pbgra32);
                rendered.Render(visual);

                // Strips are copied out as they are made.
                const int bytesPerPixel = 4;
                var rowBytes = widthPx * bytesPerPixel;
                var pixels = new byte[rowBytes * bandHeight];
                rendered.CopyPixels(pixels, rowBytes, 0);

                // Only this strip's rows are locked, so row 0 of the lock is row top of the page.
                var locked = bmp.LockBits(new Rectangle(0, top, widthPx, bandHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    for (var row = 0; row < bandHeight; row++)
                    {
                        CompositeOnWhite(pixels, row * rowBytes, line, widthPx);
                        // Bitmap rows may be padded, so each row starts at Stride and not at the
                        // unpadded width. Only widthPx * 3 bytes are written per row.
                        Marshal.Copy(line, 0, locked.Scan0 + row * locked.Stride, line.Length);
                    }
                }
                finally
                {
                    bmp.UnlockBits(locked);
                }
            }

            if (mirrored)
                bmp.RotateFlip(RotateFlipType.RotateNoneFlipX);

            return bmp;
        }
        catch
        {
            // The caller only receives the bitmap on success, so on any failure it is disposed
            // here.
            bmp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Euclid's algorithm. Dpi is positive here because zero or negative DPI was refused before
    /// rendering.
    /// </summary>
    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

    /// <summary>
    /// Flattens a row of premultiplied BGRA pixels onto white, writing BGR: whatever alpha
    /// leaves uncovered is filled in with white.
    /// </summary>
    private static void CompositeOnWhite(byte[] source, int sourceOffset, byte[] destination, int pixels)
    {
        for (var i = 0; i < pixels; i++)
        {
            var s = sourceOffset + i * 4;
            var d = i * 3;
            // The source is premultiplied, so adding the uncovered share gives the colour over
            // white. For black at alpha 128, the result is 0 + 127 = 127, a mid grey. The clamp
            // keeps each byte within 255.
            var missing = 255 - source[s + 3];
            destination[d] = (byte)Math.Min(255, source[s] + missing);
            destination[d + 1] = (byte)Math.Min(255, source[s + 1] + missing);
            destination[d + 2] = (byte)Math.Min(255, source[s + 2] + missing);
        }
    }
}
