using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using BRIREREL.Models;

namespace BRIREREL.Helpers;

/// <summary>
/// One installed printer as seen for a given paper size. A value type, so a failed
/// FirstOrDefault gives a default whose null Name reads as "not installed".
/// </summary>
public struct PrinterInfo
{
    public string Name;
    public bool IsAvailable;
    public int DpiX, DpiY;
    /// <summary>Hard-margin offset of the printable area, in device units.</summary>
    public int OffsetX, OffsetY;
    public float OffsetXmm, OffsetYmm;
    public string ErrorMessage;
}

/// <summary>
/// GDI+ printing for the plate screen and the Showroom. Everything here runs on worker threads,
/// so it uses no WPF. Page coordinates are millimetres from the paper's top-left corner; the
/// printer calibration moves the page (offsets) and adds millimetres to its printed width and
/// height (scales).
/// </summary>
public static class PrinterHelper
{
    /// <summary>Hundredths of an inch per millimetre are 1 / 0.254.</summary>
    private const float MmPerHundredthInch = 0.254f;

    public static IEnumerable<PrinterInfo> GetAllPrintersInfo(int paperWidthMm, int paperHeightMm) =>
        PrinterSettings.InstalledPrinters.Cast<string>().Select(name => Describe(name, paperWidthMm, paperHeightMm));

    private static PrinterInfo Describe(string name, int paperWidthMm, int paperHeightMm)
    {
        var info = new PrinterInfo { Name = name, ErrorMessage = "" };
        try
        {
            var settings = new PrinterSettings { PrinterName = name };
            var page = (PageSettings)settings.DefaultPageSettings.Clone();
            page.PaperSize = PlatePaper(paperWidthMm, paperHeightMm);
            // The driver's device context gives the real resolution; PrinterResolution may
            // hold only a draft-quality code.
            using var g = settings.CreateMeasurementGraphics(page);
            info.DpiX = (int)g.DpiX;
            info.DpiY = (int)g.DpiY;
            info.OffsetX = (int)Math.Round(page.HardMarginX * g.DpiX / 100);
            info.OffsetY = (int)Math.Round(page.HardMarginY * g.DpiY / 100);
            info.OffsetXmm = page.HardMarginX * MmPerHundredthInch;
            info.OffsetYmm = page.HardMarginY * MmPerHundredthInch;
            info.IsAvailable = true;
        }
        catch (Exception ex)
        {
            info.ErrorMessage = ex.Message;
        }
        return info;
    }

    /// <summary>
    /// Prints the plate as vector graphics on one page of its own size, laid out as the preview
    /// (MainWindow.RenderPlate) lays it out, with white fills for the text backgrounds and the
    /// registration safe zone. Throws when printing fails or no job starts.
    /// </summary>
    public static void PrintPlateVector(RegistrationPlate plate, string printerName, int plateWidthMm, int plateHeightMm,
        float offsetXmm, float offsetYmm, float widthScaleMm, float heightScaleMm, bool mirrored, string bsauCode)
    {
        bool started = Print($"Plate {plate.RegistrationNumber}", printerName, plateWidthMm, plateHeightMm, offsetXmm, offsetYmm, g =>
        {
            g.ScaleTransform((plateWidthMm + widthScaleMm) / plateWidthMm, (plateHeightMm + heightScaleMm) / plateHeightMm);
            if (mirrored)
            {
                g.TranslateTransform(plateWidthMm, 0);
                g.ScaleTransform(-1, 1);
            }
            DrawPlate(g, plate, plateWidthMm, plateHeightMm, bsauCode);
        });
        if (!started)
            throw new InvalidOperationException($"The print job to \"{printerName}\" did not start.");
    }

    /// <summary>
    /// Prints a ready bitmap (already at the printer's resolution and already mirrored) over
    /// one page. False when no job started, e.g. a file printer's Save dialog was cancelled.
    /// </summary>
    public static bool PrintBitmap(Bitmap image, string printerName, int paperWidthMm, int paperHeightMm,
        float offsetXmm, float offsetYmm, float widthScaleMm, float heightScaleMm) =>
        Print("Showroom sign", printerName, paperWidthMm, paperHeightMm, offsetXmm, offsetYmm,
            g => g.DrawImage(image, 0, 0, paperWidthMm + widthScaleMm, paperHeightMm + heightScaleMm));

    /// <summary>
    /// One page with no margins and no progress window. The graphics handed to draw are in
    /// millimetres with the origin at the paper's corner moved by the offsets. A cancelled start
    /// prints no page and returns false; any other failure throws.
    /// </summary>
    private static bool Print(string documentName, string printerName, int paperWidthMm, int paperHeightMm,
        float offsetXmm, float offsetYmm, Action<Graphics> draw)
    {
        using var doc = new PrintDocument { DocumentName = documentName, PrintController = new StandardPrintController() };
        doc.PrinterSettings.PrinterName = printerName;
        doc.DefaultPageSettings.PaperSize = PlatePaper(paperWidthMm, paperHeightMm);
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        bool started = false;
        doc.PrintPage += (_, e) =>
        {
            started = true;
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Millimeter;
            // The graphics origin is the printable area's corner, the hard margin in from the
            // paper's.
            g.TranslateTransform(offsetXmm - e.PageSettings.HardMarginX * MmPerHundredthInch,
                offsetYmm - e.PageSettings.HardMarginY * MmPerHundredthInch);
            draw(g);
        };
        doc.Print();
        return started;
    }

    private static PaperSize PlatePaper(int widthMm, int heightMm) =>
        new("Plate", (int)Math.Round(widthMm / MmPerHundredthInch), (int)Math.Round(heightMm / MmPerHundredthInch));

    /// <summary>A number from the settings as the preview reads it, or the preview's fallback.</summary>
    private static float Setting(string key, float fallback) =>
        float.TryParse(App.Configuration?[key], out float value) ? value : fallback;

    private static void DrawPlate(Graphics g, RegistrationPlate plate, float w, float h, string bsauCode)
    {
        var template = plate.Plate;
        string fontKey = template.FontName ?? "Standard";
        string section = fontKey.Equals("Motorcycle", StringComparison.OrdinalIgnoreCase) ? "Motorcycle" : "Standard";
        float charH = Setting($"FontSettings:{section}:CharacterHeightMM", 79);
        float charW = Setting($"FontSettings:{section}:CharacterWidthMM", 50);
        float narrowW = Setting($"FontSettings:{section}:NarrowCharacterWidthMM", 14);
        float charGap = Setting($"FontSettings:{section}:CharacterGapMM", 11);
        float spaceGap = Setting($"FontSettings:{section}:SpaceGapMM", 33);
        float lineSpacing = Setting($"FontSettings:{section}:LineSpacing", 19);
        // The registration moves right by half the flag strip; a one-line plate keeps the whole
        // strip clear of its border.
        float flagStrip = plate.HasFlag ? Setting("ApiSettings:FlagOffsetMM", 0) : 0;
        using var fill = new SolidBrush(Color.White);
        using var sf = (StringFormat)StringFormat.GenericTypographic.Clone();

        if (plate.HasBorder)
        {
            float mx = Setting("ApiSettings:BorderMarginXMM", 7), my = Setting("ApiSettings:BorderMarginYMM", 5);
            float d = 2 * Setting("ApiSettings:BorderCornerRadiusMM", 8);
            float left = mx + (template.NumberOfLines == 1 ? flagStrip : 0), right = w - mx, bottom = h - my;
            using var path = new GraphicsPath();
            path.AddArc(left, my, d, d, 180, 90);
            path.AddArc(right - d, my, d, d, 270, 90);
            path.AddArc(right - d, bottom - d, d, d, 0, 90);
            path.AddArc(left, bottom - d, d, d, 90, 90);
            path.CloseFigure();
            using var pen = new Pen(ColourHelper.ToGdiColor(plate.BorderColour), plate.BorderThickness > 0 ? plate.BorderThickness : 2);
            g.DrawPath(pen, path);
        }

        string reg = plate.RegistrationNumber?.Trim().ToUpper() ?? "";
        string[] lines = template.NumberOfLines == 2 ? reg.Split(' ') : new[] { reg };
        float CharWidth(char c) => c == '1' || c == 'I' ? narrowW : charW;
        // A character is followed by the character gap unless it ends the line or a space follows.
        float Advance(string line, int j) =>
            line[j] == ' ' ? spaceGap : CharWidth(line[j]) + (j < line.Length - 1 && line[j + 1] != ' ' ? charGap : 0);
        float[] widths = lines.Select(line => Enumerable.Range(0, line.Length).Sum(j => Advance(line, j))).ToArray();
        float totalH = lines.Length * charH + (lines.Length - 1) * lineSpacing;
        float yStart = (h - totalH) / 2;
        string flagPosition = plate.FlagPosition ?? "Both";
        float[] xStarts = lines.Select((_, i) => (w - widths[i]) / 2 +
            (lines.Length != 2 || flagPosition == "Both" || flagPosition == (i == 0 ? "Top" : "Bottom") ? flagStrip / 2 : 0)).ToArray();

        // Dealer name, gap and postcode column are centred as one group along the bottom, each
        // text's box 2.5 mm above the edge before its Y nudge (1 unit = 1 DIP = 0.26458 mm).
        // Backgrounds go down before any text, so no fill covers a neighbour's letters.
        Font MakeFont(string name, double sizePt, bool bold, bool italic) =>
            new(name ?? "Arial", (float)(sizePt > 0 ? sizePt : 14),
                (bold ? FontStyle.Bold : 0) | (italic ? FontStyle.Italic : 0), GraphicsUnit.Point);
        float BottomTop(SizeF size, int yNudge) => h - 2.5f - size.Height + yNudge * 0.26458f;
        using var dealerFont = MakeFont(plate.DealerNameFontName, plate.DealerNameFontSize, plate.DealerNameFontBold, plate.DealerNameFontItalic);
        using var postcodeFont = MakeFont(plate.PostCodeFontName, plate.PostCodeFontSize, plate.PostCodeFontBold, plate.PostCodeFontItalic);
        var texts = new List<(string Text, Font Font, Color Colour, float X, float Y, SizeF Size)>();
        bool hasDealer = !string.IsNullOrWhiteSpace(plate.DealerName);
        string[] postcodeLines = PostcodeLayout.Split(plate.Postcode, plate.PostCodeTwoLines);
        SizeF dealerSize = hasDealer ? g.MeasureString(plate.DealerName, dealerFont, PointF.Empty, sf) : SizeF.Empty;
        SizeF[] postcodeSizes = postcodeLines.Select(l => g.MeasureString(l, postcodeFont, PointF.Empty, sf)).ToArray();
        float columnWidth = postcodeSizes.Select(s => s.Width).DefaultIfEmpty(0).Max();
        float groupWidth = dealerSize.Width + (hasDealer && postcodeLines.Length > 0 ? (float)plate.BottomLineGapMm : 0) + columnWidth;
        float groupLeft = (w - groupWidth) / 2 + (template.NumberOfLines == 2 ? 0 : flagStrip / 2);
        if (hasDealer)
            texts.Add((plate.DealerName, dealerFont, ColourHelper.ToGdiColor(plate.DealerNameColour), groupLeft,
                BottomTop(dealerSize, plate.DealerYPosition), dealerSize));
        if (postcodeLines.Length > 0)
        {
            float columnLeft = groupLeft + groupWidth - columnWidth;
            float bottomY = BottomTop(postcodeSizes[^1], plate.PostCodeYPosition);
            float pitch = (float)PostcodeLayout.LinePitch((plate.PostCodeFontSize > 0 ? plate.PostCodeFontSize : 14) * 0.352778);
            for (int i = 0; i < postcodeLines.Length; i++)
                texts.Add((postcodeLines[i], postcodeFont, ColourHelper.ToGdiColor(plate.PostCodeColour),
                    columnLeft + (columnWidth - postcodeSizes[i].Width) / 2, bottomY - (postcodeLines.Length - 1 - i) * pitch, postcodeSizes[i]));
        }
        foreach (var t in texts)
            g.FillRectangle(fill, t.X - 3, t.Y - 1.5f, t.Size.Width + 6, t.Size.Height + 3);
        foreach (var t in texts)
        {
            using var brush = new SolidBrush(t.Colour);
            g.DrawString(t.Text, t.Font, brush, t.X, t.Y, sf);
        }

        // The caller passes a code only for a compliant plate. 9 pt is the preview's 12 DIP.
        if (!string.IsNullOrEmpty(bsauCode))
        {
            using var bsauFont = new Font("Arial", 9, GraphicsUnit.Point);
            SizeF size = g.MeasureString(bsauCode, bsauFont, PointF.Empty, sf);
            float x = w - size.Width - 20 - template.BSAUOffset, y = h - 3.5f - size.Height;
            g.FillRectangle(fill, x - 2, y - 2, size.Width + 4, size.Height + 4);
            g.DrawString(bsauCode, bsauFont, Brushes.Black, x, y, sf);
        }

        if (reg.Length == 0) return;
        // The safe zone hides whatever reaches into it before the characters go on top.
        float zone = Setting("ApiSettings:SafeZoneThreshold", 7);
        float regLeft = xStarts.Min(), regRight = xStarts.Select((x, i) => x + widths[i]).Max();
        g.FillRectangle(fill, Math.Max(0, regLeft - zone), Math.Max(0, yStart - zone),
            Math.Min(w, regRight - regLeft + 2 * zone), Math.Min(h, totalH + 2 * zone));
        for (int i = 0; i < lines.Length; i++)
        {
            float x = xStarts[i], y = yStart + i * (charH + lineSpacing);
            for (int j = 0; j < lines[i].Length; j++)
            {
                if (lines[i][j] != ' ')
                    SvgCharacterHelper.RenderCharacter(g, lines[i][j], x, y, charH, CharWidth(lines[i][j]), fontKey);
                x += Advance(lines[i], j);
            }
        }
    }
}
