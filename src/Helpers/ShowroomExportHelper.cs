namespace BRIREREL.Helpers;

/// <summary>
/// Exports a design to a printable file, at whatever physical size the design is.
/// </summary>
public static class ShowroomExportHelper
{
    public const int DefaultDpi = 300;

    /// <summary>Hard ceiling on the raster, so a stray dimension cannot allocate gigabytes.</summary>
    private const long MaxPixels = 60_000_000;

    /// <summary>
    /// 72 points per inch divided by 25.4 mm per inch is about 2.835, so a 210 mm side is 595.3 pt.
    /// </summary>
    private const double PointsPerMm = 72.0 / 25.4;

    public static void Export(string path, Models.Showroom.ShowroomDocument doc,
        ShowroomRenderer.ImageResolver resolver, int dpi = DefaultDpi)
    {
        if (doc.WidthMm <= 0 || doc.HeightMm <= 0)
            throw new System.InvalidOperationException("The design has no size.");

        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // An unsupported extension goes straight to WriteFormat, which throws before any temp file
        // exists.
        if (ext is not (".png" or ".pdf"))
        {
            // Not something this writes: let the format be dispatched directly so the caller
            // gets the "cannot export to X" error rather than a misleading save-time one.
            WriteFormat(path, ext, doc, resolver, dpi);
            return;
        }

        // The temp file sits beside the target, so the Move is a rename within one directory. The
        // GUID keeps concurrent exports apart, and the real extension is kept: sign.png is written
        // first as .sign.<guid>.tmp.png.
        var temp = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? ".",
            $".{System.IO.Path.GetFileNameWithoutExtension(path)}.{System.Guid.NewGuid():N}.tmp{ext}");
        try
        {
            WriteFormat(temp, ext, doc, resolver, dpi);
            // The target is replaced only once a complete file has been written, so a failed
            // export leaves an existing file untouched.
            System.IO.File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful Move the temp file is gone, so this only removes a partial file.
            // Delete errors are swallowed so they cannot replace the export's own exception.
            try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
            catch (System.IO.IOException) { /* the orphaned .tmp is harmless */ }
            catch (System.UnauthorizedAccessException) { }
        }
    }

    private static void WriteFormat(string path, string extension, Models.Showroom.ShowroomDocument doc,
        ShowroomRenderer.ImageResolver resolver, int dpi)
    {
        switch (extension)
        {
            case ".png": ExportPng(path, doc, resolver, dpi); break;
            case ".pdf": ExportPdf(path, doc, resolver, dpi); break;
            default: throw new System.InvalidOperationException(
                $"Cannot export to a \"{extension}\" file. Use .png or .pdf.");
        }
    }

    /// <summary>PNG at the design's true size, given the chosen DPI.</summary>
    public static void ExportPng(string path, Models.Showroom.ShowroomDocument doc,
        ShowroomRenderer.ImageResolver resolver, int dpi = DefaultDpi)
    {
        var bitmap = ShowroomRenderer.RenderToBitmap(doc, EffectiveDpi(doc, dpi), resolver);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = System.IO.File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// PDF with the page set to the design's exact size in points. One vector-free raster page:
    /// it exists to be printed at the specified size, not to be edited afterwards.
    /// </summary>
    public static void ExportPdf(string path, Models.Showroom.ShowroomDocument doc,
        ShowroomRenderer.ImageResolver resolver, int dpi = DefaultDpi)
    {
        var bitmap = ShowroomRenderer.RenderToBitmap(doc, EffectiveDpi(doc, dpi), resolver);

        using var pngStream = new System.IO.MemoryStream();
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        encoder.Save(pngStream);
        pngStream.Position = 0;

        // Page size comes from millimetres, not pixels, so a DPI lowered by EffectiveDpi changes
        // resolution only, never printed size.
        var pageWidth = doc.WidthMm * PointsPerMm;
        var pageHeight = doc.HeightMm * PointsPerMm;

        using var pdf = new PdfSharp.Pdf.PdfDocument();
        pdf.Info.Title = doc.Name;
        pdf.Info.Author = "BRIREREL - Smart Plate Printer";

        var page = pdf.AddPage();
        page.Width = PdfSharp.Drawing.XUnit.FromPoint(pageWidth);
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(pageHeight);

        using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
        {
            var image = PdfSharp.Drawing.XImage.FromStream(pngStream);
            // The raster is stretched to fill the whole page.
            gfx.DrawImage(image, 0, 0, pageWidth, pageHeight);
        }

        pdf.Save(path);
    }

    /// <summary>
    /// Caps the pixel count at <see cref="MaxPixels"/> by lowering the DPI for an unusually
    /// large design. Small designs are unaffected.
    /// </summary>
    public static int EffectiveDpi(Models.Showroom.ShowroomDocument doc, int requestedDpi)
    {
        var widthPx = doc.WidthMm / 25.4 * requestedDpi;
        var heightPx = doc.HeightMm / 25.4 * requestedDpi;
        if (widthPx * heightPx <= MaxPixels) return requestedDpi;

        // Example: 1000 × 1000 mm at 300 DPI is about 11811 px per side, or 139.5 million pixels.
        // The scale √(60/139.5) ≈ 0.656 gives 196 DPI, and the int cast rounds down, keeping the
        // result under the cap.
        var scale = System.Math.Sqrt(MaxPixels / (widthPx * heightPx));
        // The 30 DPI floor takes precedence over MaxPixels, so an extremely large design can still
        // exceed it.
        return System.Math.Max(30, (int)(requestedDpi * scale));
    }
}
