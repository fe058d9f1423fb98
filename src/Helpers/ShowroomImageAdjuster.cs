using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Helpers;

/// <summary>
/// The picture editing tools: brightness, contrast, saturation and duotone
/// tint. Equality is by value, so a picture still at the defaults is told
/// apart from one that needs processing, and two images that share settings
/// share their processed result.
/// </summary>
public sealed record ImageAdjustments(double Brightness, double Contrast, double Saturation,
    string TintColour, double TintAmount)
{
    public static ImageAdjustments Of(ImageElement image) =>
        new(image.Brightness, image.Contrast, image.Saturation, image.TintColour, image.TintAmount);

    /// <summary>
    /// Anything under 0.01 counts as untouched, so a slider resting at zero does not trigger a
    /// pass.
    /// </summary>
    public bool IsNeutral => Math.Abs(Brightness) < 0.01
        && Math.Abs(Contrast) < 0.01
        && Math.Abs(Saturation) < 0.01
        && (TintAmount < 0.01 || string.IsNullOrWhiteSpace(TintColour));
}

/// <summary>
/// Manual pixel processing for the Showroom's picture tools.
/// <para>
/// <see cref="Apply" /> does the pass with plain byte maths, and
/// <see cref="Prepare" /> runs it on a reduced copy when the picture would
/// otherwise be processed far larger than it is drawn.
/// </para>
/// <para>
/// Results are cached per source <b>image</b> (and so are shared by every
/// element that uses the same decoded source). The cache sits on a
/// <see cref="ConditionalWeakTable" />: nothing is held on to forever.
/// </para>
/// </summary>
public static class ShowroomImageAdjuster
{
    /// <summary>The most processed versions kept per picture, so a long session of slider experiments cannot grow without bound.</summary>
    private const int MaxCachedVersionsPerPicture = 6;

    /// <summary>
    /// Weakly keyed by the source bitmap; the lock below guards the inner dictionary, which is not
    /// thread-safe.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, Dictionary<string, BitmapSource>> Cache = new();

    /// <summary>
    /// The image to draw: the source itself while it is neutral or is not a
    /// raster at all, otherwise a processed copy.
    /// </summary>
    public static ImageSource Prepare(ImageSource source, ImageAdjustments adjustments,
        double targetWidthPx, double targetHeightPx)
    {
        if (adjustments.IsNeutral || source is not BitmapSource bitmap)
        {
            return source;
        }

        var target = Math.Max(1, Math.Max(targetWidthPx, targetHeightPx));
        var longest = Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);

        // Work at a pyramid level only when the picture would otherwise be
        // sampled far larger than it is drawn, which is the whole point of
        // avoiding per-pixel work on a full-resolution image.
        var levelLongest = Math.Pow(2, Math.Ceiling(Math.Log2(target)));
        // The level is the drawn size rounded up to a power of two: drawn at 300 px gives 512, so
        // a 4000 px photo is processed at 512.
        var useLevel = levelLongest < longest * 0.75;
        // The record's text form lists every setting, so equal settings at the same working size
        // share one entry.
        var key = $"{adjustments}|{(useLevel ? levelLongest : longest)}";

        lock (Cache)
        {
            var versions = Cache.GetOrCreateValue(bitmap);
            if (versions.TryGetValue(key, out var cached))
            {
                return cached;
            }

            BitmapSource working = bitmap;
            if (useLevel)
            {
                var scale = levelLongest / longest;
                var resized = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
                resized.Freeze();
                working = resized;
            }

            var processed = Apply(working, adjustments);

            // At the limit every version is dropped at once, and the new one starts a fresh set.
            if (versions.Count >= MaxCachedVersionsPerPicture)
            {
                versions.Clear();
            }

            versions[key] = processed;
            return processed;
        }
    }

    /// <summary>
    /// One pass over the pixels: exposure, contrast, saturation and an
    /// optional duotone tint, in that order.
    /// </summary>
    public static BitmapSource Apply(BitmapSource source, ImageAdjustments adjustments)
    {
        // Bgra32 gives a fixed four-byte layout, so the loop steps by 4 and the stride is width *
        // 4.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);

        var brightness = Math.Clamp(adjustments.Brightness, -100, 100) / 100.0;
        // -100 gives a factor of 0, flattening every channel to mid grey; +100 doubles each
        // channel's distance from 0.5.
        var contrast = Math.Max(0, 1 + Math.Clamp(adjustments.Contrast, -100, 100) / 100.0);
        var saturation = Math.Max(0, 1 + Math.Clamp(adjustments.Saturation, -100, 100) / 100.0);

        // Duotone target. BGRA in memory, so red sits at offset 2.
        double tintAmount = 0, tintR = 0, tintG = 0, tintB = 0;
        if (adjustments.TintAmount >= 0.01 && !string.IsNullOrWhiteSpace(adjustments.TintColour))
        {
            var tint = ColourHelper.ToMediaBrush(adjustments.TintColour).Color;
            tintAmount = Math.Clamp(adjustments.TintAmount, 0, 100) / 100.0;
            tintR = tint.R / 255.0;
            tintG = tint.G / 255.0;
            tintB = tint.B / 255.0;
        }

        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Only colour bytes are written back, so alpha and transparent areas keep their
            // coverage.
            if (pixels[i + 3] == 0)
            {
                continue; // Fully transparent: nothing to adjust.
            }

            double b = pixels[i] / 255.0, g = pixels[i + 1] / 255.0, r = pixels[i + 2] / 255.0;

            b += brightness;
            g += brightness;
            r += brightness;
            // Example: brightness 50 adds 0.5 and contrast 50 scales by 1.5, so 0.1 becomes 0.6,
            // then 0.65.
            b = (b - 0.5) * contrast + 0.5;
            g = (g - 0.5) * contrast + 0.5;
            r = (r - 0.5) * contrast + 0.5;

            // Saturation 0 sets all three channels to this weighted grey; values outside 0..1 are
            // left for ToByte to clamp.
            var luma = 0.299 * r + 0.587 * g + 0.114 * b;
            b = luma + (b - luma) * saturation;
            g = luma + (g - luma) * saturation;
            r = luma + (r - luma) * saturation;

            if (tintAmount > 0)
            {
                // A linear mix toward the tint colour: amount 100 paints every visible pixel in
                // the flat tint.
                b = b * (1 - tintAmount) + tintB * tintAmount;
                g = g * (1 - tintAmount) + tintG * tintAmount;
                r = r * (1 - tintAmount) + tintR * tintAmount;
            }

            pixels[i] = ToByte(b);
            pixels[i + 1] = ToByte(g);
            pixels[i + 2] = ToByte(r);
        }

        var result = BitmapSource.Create(width, height, converted.DpiX, converted.DpiY,
            PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    private static byte ToByte(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255.0);
}
