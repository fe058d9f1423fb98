using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BRIREREL.Helpers;

/// <summary>A decoded, re-encoded picture ready to store in a Showroom project.</summary>
public sealed record ProcessedImage(byte[] Bytes, string Extension, string Hash, int WidthPx, int HeightPx);

/// <summary>
/// Turns a picture the user dropped or imported into bytes the Showroom can
/// draw. Every failure surfaces as a <see cref="ShowroomImageException" />,
/// and big pictures are rejected before a full decode.
/// </summary>
public static class ShowroomImageProcessor
{
    /// <summary>Longest side of a stored picture. A5 at 150 DPI prints 1240, A3 1754, so 4000 leaves print headroom without storing a 48 MP photo.</summary>
    public const int MaxLongestSidePx = 4000;

    /// <summary>Largest source file accepted.</summary>
    public const long MaxSourceBytes = 50L * 1024 * 1024;

    /// <summary>Decompression-bomb guard: 10000 x 10000.</summary>
    public const long MaxSourcePixels = 100_000_000L;

    /// <summary>
    /// Pictures small enough to keep exactly as dropped: inside budget, an
    /// acceptable format, and under this size, so re-saving can neither
    /// enlarge them nor throw away detail the user chose.
    /// </summary>
    private const long KeepOriginalBelowBytes = 8L * 1024 * 1024;

    private const int JpegQuality = 92;

    /// <summary>
    /// Reads a file from disk. Header and pixel count are checked before the
    /// full decode, and <c>OutOfMemoryException</c> is caught so a crafted
    /// image can never take the application down.
    /// </summary>
    public static ProcessedImage FromFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                throw new ShowroomImageException($"The file \"{info.Name}\" could not be found.");
            }

            // Checked from the directory entry before any byte is read.
            if (info.Length > MaxSourceBytes)
            {
                throw new ShowroomImageException($"\"{info.Name}\" is too large ({info.Length / 1048576} MB). The limit is {MaxSourceBytes / 1048576} MB.");
            }

            // SVG skips the pixel-count check below and comes back as a bitmap, so it is always
            // stored as PNG.
            if (ShowroomSvgImporter.IsSvg(path))
            {
                return FromBitmap(ShowroomSvgImporter.Rasterise(path));
            }

            var bytes = File.ReadAllBytes(path);
            // Header-only read first, so a small file claiming huge dimensions is refused before
            // the OnLoad decode allocates its pixels.
            CheckPixelCount(bytes, info.Name);

            using var stream = new MemoryStream(bytes);
            // OnLoad pulls all pixels in now, so the frame does not depend on the stream
            // afterwards.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            var isJpeg = decoder is JpegBitmapDecoder;
            var isPng = decoder is PngBitmapDecoder;
            // Only JPEG is read for EXIF; every other format is treated as upright.
            var orientation = isJpeg ? ReadExifOrientation(frame) : 1;

            // Still a faithful copy: inside the size budget, in a storable
            // format, and upright. Stored as the exact bytes, not re-encoded.
            if (frame.PixelWidth <= MaxLongestSidePx
                && frame.PixelHeight <= MaxLongestSidePx
                && orientation == 1
                && (isJpeg || isPng)
                && bytes.Length <= KeepOriginalBelowBytes)
            {
                // The exact dropped bytes are hashed, so the same file imported twice yields the
                // same embed key.
                return new ProcessedImage(bytes, isJpeg ? "jpg" : "png", HashOf(bytes), frame.PixelWidth, frame.PixelHeight);
            }

            return Encode(ApplyOrientation(frame, orientation), isJpeg);
        }
        catch (ShowroomImageException)
        {
            // Messages already worded for the user pass through unchanged.
            throw;
        }
        catch (OutOfMemoryException e)
        {
            // A crafted or colossal picture can exhaust memory in the decoder; this turns that
            // into an ordinary import failure.
            throw new ShowroomImageException($"\"{Path.GetFileName(path)}\" is too large to open. Try a smaller copy of the picture.", e);
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or InvalidOperationException
                or IOException or UnauthorizedAccessException or ArgumentException or OverflowException
                or System.Runtime.InteropServices.COMException)
        {
            // Only these decoding and file errors are reworded; any other exception propagates as
            // it is.
            throw new ShowroomImageException($"\"{Path.GetFileName(path)}\" is not a picture the app can read. Use PNG, JPEG, BMP, GIF, TIFF or SVG.", e);
        }
    }

    /// <summary>Re-encodes an in-memory picture, for paste.</summary>
    public static ProcessedImage FromBitmap(BitmapSource bitmap)
    {
        try
        {
            // Pasted pictures always become PNG, so any transparency survives.
            return Encode(bitmap, preferJpeg: false);
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or ArgumentException
                or OverflowException or OutOfMemoryException or FileFormatException
                or System.Runtime.InteropServices.COMException)
        {
            throw new ShowroomImageException("The picture could not be used.", e);
        }
    }

    /// <summary>Reads just the dimensions and rejects colossal pictures before a full decode is attempted.</summary>
    private static void CheckPixelCount(byte[] bytes, string name)
    {
        using var stream = new MemoryStream(bytes);
        // DelayCreation with no caching reads the frame header without decoding pixels.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0)
        {
            throw new ShowroomImageException($"\"{name}\" has no picture in it.");
        }

        var frame = decoder.Frames[0];
        // The long cast keeps the product from overflowing int when both sides exceed 46340.
        if ((long)frame.PixelWidth * frame.PixelHeight > MaxSourcePixels)
        {
            throw new ShowroomImageException($"\"{name}\" is {frame.PixelWidth:N0} x {frame.PixelHeight:N0} pixels, which is too large to use. Use a picture under 100 megapixels.");
        }
    }

    /// <summary>
    /// Downscales if needed, picks a format, and encodes to bytes. JPEG when
    /// the picture has no transparency and the source was a JPEG, PNG
    /// otherwise. Transparency is preserved through to PNG output, which is
    /// what lets a cut-out or a PNG logo keep its background transparent on
    /// the print.
    /// </summary>
    private static ProcessedImage Encode(BitmapSource source, bool preferJpeg)
    {
        source = Downscale(source);
        var transparent = HasAlpha(source);

        byte[] bytes;
        string extension;
        // Only a JPEG source without alpha stays JPEG, since the JPEG encoder cannot carry
        // transparency.
        if (preferJpeg && !transparent)
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
            // Bgr24 drops the alpha channel, which the branch condition has already ruled out.
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0)));
            bytes = Save(encoder);
            extension = "jpg";
        }
        else
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            bytes = Save(encoder);
            extension = "png";
        }

        // The dimensions reported are those after downscaling and rotation.
        return new ProcessedImage(bytes, extension, HashOf(bytes), source.PixelWidth, source.PixelHeight);
    }

    private static byte[] Save(BitmapEncoder encoder)
    {
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Uniform downscale so the longest side is at most <see cref="MaxLongestSidePx" />.</summary>
    private static BitmapSource Downscale(BitmapSource source)
    {
        var longest = Math.Max(source.PixelWidth, source.PixelHeight);
        if (longest <= MaxLongestSidePx)
        {
            return source;
        }

        // Example: 6000 x 4000 scales by 0.667 to 4000 x 2667.
        var scale = (double)MaxLongestSidePx / longest;
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }

    /// <summary>EXIF orientation, applied so a rotated phone photo prints the right way up. The flipped variants are left unrotated.</summary>
    private static BitmapSource ApplyOrientation(BitmapSource source, int exifOrientation)
    {
        // Tags 3, 6 and 8 are the pure rotations; the mirrored tags fall to 0 here.
        var angle = exifOrientation switch
        {
            3 => 180.0,
            6 => 90.0,
            8 => 270.0,
            _ => 0.0,
        };

        if (angle == 0)
        {
            return source;
        }

        var rotated = new TransformedBitmap(source, new RotateTransform(angle));
        rotated.Freeze();
        return rotated;
    }

    /// <summary>Reads the EXIF Orientation tag. 1 means upright.</summary>
    private static int ReadExifOrientation(BitmapFrame frame)
    {
        try
        {
            // Tag 274 is Orientation; a missing tag or one of another type falls back to 1.
            if (frame.Metadata is BitmapMetadata metadata && metadata.GetQuery("/app1/ifd/{ushort=274}") is ushort orientation)
            {
                return orientation;
            }
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException)
        {
            // No readable EXIF is normal, not an error.
        }

        return 1;
    }

    private static bool HasAlpha(BitmapSource source)
    {
        var format = source.Format;
        if (format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32
            || format == PixelFormats.Prgba64 || format == PixelFormats.Rgba64
            || format == PixelFormats.Rgba128Float || format == PixelFormats.Prgba128Float)
        {
            return true;
        }

        // Indexed formats carry alpha in the palette, so one non-opaque entry counts as
        // transparency.
        var palette = source.Palette;
        return palette != null && palette.Colors.Any(c => c.A < 255);
    }

    /// <summary>Lowercase SHA256 of the stored bytes, the embed key.</summary>
    public static string HashOf(byte[] bytes) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
}
