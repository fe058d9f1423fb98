/*
 * Builds a PDF with one page per plate side, each page sized to the plate template's millimetre
 * dimensions and painted in a fixed layer order. ExportToPdf registers the font resolver, then
 * AddPlatePage fills the background and hands off to DrawPlateContent. DrawPlateContent draws the
 * border, the dealer name and postcode, the BSAU code, a background-coloured mask and finally the
 * registration glyphs. Layout values are read from App.Configuration on every call, with
 * hard-coded fallbacks. Sizes are worked out in millimetres and multiplied by 2.83465 to get PDF
 * points. The mask and the glyph renderer repeat the same line-width and centring arithmetic, so
 * both must change together or the mask stops sitting under the characters.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using BRIREREL.Models;
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// Helper class for exporting registration plate images to PDF using PDFsharp.
    /// </summary>
    public static class PdfExportHelper
    {
        /// <summary>
        /// Static flag shared by every export in the process; once it is set, later calls leave
        /// GlobalFontSettings.FontResolver as it is.
        /// </summary>
        private static bool _fontResolverInitialized = false;

        /// <summary>
        /// ExportToPdf calls this first, so the resolver is in place before any XFont is built in
        /// the drawing methods below.
        /// </summary>
        private static void EnsureFontResolver()
        {
            if (!_fontResolverInitialized)
            {
                PdfSharp.Fonts.GlobalFontSettings.FontResolver = new SystemFontResolver();
                _fontResolverInitialized = true;
            }
        }

        /// <summary>
        /// Exports front and rear registration plates to a PDF file.
        /// Applies the plate's visual elements (border, dealer info, BSAU code, registration number).
        /// </summary>
        /// <param name="filePath">Path where the PDF will be saved.</param>
        /// <param name="frontPlate">Front RegistrationPlate (can be null).</param>
        /// <param name="rearPlate">Rear RegistrationPlate (can be null).</param>
        /// <param name="frontBsauCode">BSAU code for the front plate.</param>
        /// <param name="rearBsauCode">BSAU code for the rear plate.</param>
        public static void ExportToPdf(
            string filePath,
            RegistrationPlate? frontPlate,
            RegistrationPlate? rearPlate,
            string? frontBsauCode,
            string? rearBsauCode)
        {
            EnsureFontResolver();
            using (PdfDocument document = new PdfDocument())
            {
                document.Info.Title = "Registration Plate Export";
                document.Info.Author = "BRIREREL - Smart Plate Printer";
                // Takes the front registration, then the rear, then the literal fallback, so a
                // rear-only export still carries its number in the metadata.
                document.Info.Subject = frontPlate?.RegistrationNumber ?? rearPlate?.RegistrationNumber ?? "Plate Export";

                // A side gets a page only when both its plate and its template are non-null, and
                // the front page always comes before the rear. With neither side present, Save
                // runs on a document to which no page was added.
                if (frontPlate?.Plate != null)
                    AddPlatePage(document, frontPlate, frontBsauCode, "Front", false);
                if (rearPlate?.Plate != null)
                    AddPlatePage(document, rearPlate, rearBsauCode, "Rear", true);

                // Save runs inside the using block, so the document is written before it is
                // disposed.
                document.Save(filePath);
            }
        }

        private static void AddPlatePage(PdfDocument document, RegistrationPlate plate, string? bsauCode, string plateLabel, bool isRearPlate)
        {
            var template = plate.Plate;
            // Repeats the caller's null check so the method stands on its own.
            if (template == null) return;

            // Page dimensions in PDF points (1 pt = 1/72 inch; 1 mm = 2.83465 pt)
            double mmToPt = 2.83465;
            // Example: a 520 × 111 mm template gives a page of about 1474.0 × 314.6 pt.
            double pageWidthPt = template.WidthMm * mmToPt;
            double pageHeightPt = template.HeightMm * mmToPt;

            var page = document.AddPage();
            page.Width = XUnit.FromPoint(pageWidthPt);
            page.Height = XUnit.FromPoint(pageHeightPt);

            using (var gfx = XGraphics.FromPdfPage(page))
            {
                // Draw background - yellow for rear, white for front
                if (isRearPlate)
                {
                    // The rear page uses the ARGB colour (255, 255, 215, 0). The mask and the
                    // dealer and BSAU backgrounds use the same colour, so their patches blend into
                    // the rear page.
                    var goldBrush = new XSolidBrush(XColor.FromArgb(255, 255, 215, 0));
                    gfx.DrawRectangle(goldBrush, 0, 0, pageWidthPt, pageHeightPt);
                }
                else
                {
                    gfx.DrawRectangle(XBrushes.White, 0, 0, pageWidthPt, pageHeightPt);
                }

                // Draw plate content (border, dealer info, BSAU code, registration number)
                DrawPlateContent(gfx, plate, template.WidthMm, template.HeightMm, bsauCode, isRearPlate);
            }
        }

        /// <summary>
        /// Draws the visual plate content onto a PDF graphics context.
        /// </summary>
        private static void DrawPlateContent(XGraphics gfx, RegistrationPlate plate, double widthMm, double heightMm, string? bsauCode, bool isRearPlate)
        {
            var template = plate.Plate;
            if (template == null) return;
            double mmToPt = 2.83465;

            // Draw border
            if (plate.HasBorder)
            {
                // These fallbacks stay in force when a setting is missing or unparsable, or when
                // reading the configuration throws, because the empty catch below swallows the
                // error.
                double borderMarginXMM = 7;  // Default X margin
                double borderMarginYMM = 5;  // Default Y margin
                // A zero or negative BorderThickness falls back to 2 mm.
                double borderThicknessMM = plate.BorderThickness > 0 ? (double)plate.BorderThickness : 2;
                double borderRadiusMM = 8;

                try
                {
                    var config = App.Configuration;
                    var marginXStr = config["ApiSettings:BorderMarginXMM"];
                    if (!string.IsNullOrEmpty(marginXStr) && double.TryParse(marginXStr, out double marginX))
                        borderMarginXMM = marginX;

                    var marginYStr = config["ApiSettings:BorderMarginYMM"];
                    if (!string.IsNullOrEmpty(marginYStr) && double.TryParse(marginYStr, out double marginY))
                        borderMarginYMM = marginY;

                    var cornerStr = config["ApiSettings:BorderCornerRadiusMM"];
                    if (!string.IsNullOrEmpty(cornerStr) && double.TryParse(cornerStr, out double corner))
                        borderRadiusMM = corner;
                }
                catch { }

                double borderMarginXPt = borderMarginXMM * mmToPt;
                double borderMarginYPt = borderMarginYMM * mmToPt;
                double borderThicknessPt = borderThicknessMM * mmToPt;
                double borderRadiusPt = borderRadiusMM * mmToPt;
                double flagOffsetPt = 0;
                // The border shifts only on single-line plates. It uses the full FlagOffsetMM
                // value, while the text and dealer info use half of it. With no usable setting,
                // the border is not shifted at all.
                if (plate.HasFlag && template.NumberOfLines == 1)
                {
                    // Shift the border by FlagOffsetMM from config.
                    try
                    {
                        var flagStr = App.Configuration["ApiSettings:FlagOffsetMM"];
                        if (!string.IsNullOrEmpty(flagStr) && double.TryParse(flagStr, out double flagMM))
                            flagOffsetPt = flagMM * mmToPt;
                    }
                    catch { }
                }
                // The left edge moves right by the flag offset and the width shrinks by the same
                // amount, so the right edge stays fixed. Example: on a 520 mm plate with a 7 mm
                // margin and a 45 mm offset, the left edge is at 52 mm, the width is 461 mm and
                // the right edge is at 513 mm.
                var borderRect = new XRect(
                    borderMarginXPt + flagOffsetPt,
                    borderMarginYPt,
                    widthMm * mmToPt - 2 * borderMarginXPt - flagOffsetPt,
                    heightMm * mmToPt - 2 * borderMarginYPt);

                // The corner size passed below is the configured radius converted to points.
                var borderPen = new XPen(ColourHelper.ToXColor(plate.BorderColour), borderThicknessPt);
                gfx.DrawRoundedRectangle(borderPen, borderRect, new XSize(borderRadiusPt, borderRadiusPt));
            }

            // Draw dealer name and/or postcode
            DrawDealerInfo(gfx, plate, widthMm, heightMm, mmToPt, isRearPlate);

            // Draw BSAU code
            if (!string.IsNullOrWhiteSpace(bsauCode))
            {
                // BSAUOffset moves the code's right anchor further left. The safe-zone mask is
                // painted after the dealer info and this code, so any part of them inside the mask
                // rectangle is covered.
                DrawBsauCode(gfx, bsauCode, widthMm, heightMm, mmToPt, isRearPlate, template.BSAUOffset);
            }

            // Draw safe zone mask BEFORE registration number so it acts as a background
            DrawSafeZoneMask(gfx, plate, widthMm, heightMm, mmToPt, isRearPlate);

            // Draw the registration number (must be after mask so it's rendered on top)
            DrawRegistrationNumber(gfx, plate, widthMm, heightMm, mmToPt);
        }

        /// <summary>
        /// Returns the millimetre metrics for the glyph grid. Any font name other than "Motorcycle"
        /// (compared case-insensitively) reads the Standard section. Each value falls back to its
        /// own default when its key is missing or unparsable. LineSpacing has no MM suffix, but
        /// callers add it to millimetre heights.
        /// </summary>
        private static (double charHeight, double normalWidth, double narrowWidth, double charGap, double spaceGap, double lineSpacing) GetFontSettings(string fontName)
        {
            double charHeight = 79;
            double normalWidth = 50;
            double narrowWidth = 14;
            double charGap = 11;
            double spaceGap = 33;
            double lineSpacing = 19;

            string supportedFont = fontName?.Equals("Motorcycle", StringComparison.OrdinalIgnoreCase) == true ? "Motorcycle" : "Standard";

            // An exception anywhere in the lookup leaves the remaining values at their defaults,
            // together with any values already read.
            try 
            {
                var config = App.Configuration;

                var charHeightStr = config[$"FontSettings:{supportedFont}:CharacterHeightMM"];
                if (!string.IsNullOrEmpty(charHeightStr) && double.TryParse(charHeightStr, out double ch))
                    charHeight = ch;

                var normalWidthStr = config[$"FontSettings:{supportedFont}:CharacterWidthMM"];
                if (!string.IsNullOrEmpty(normalWidthStr) && double.TryParse(normalWidthStr, out double nw))
                    normalWidth = nw;

                var narrowWidthStr = config[$"FontSettings:{supportedFont}:NarrowCharacterWidthMM"];
                if (!string.IsNullOrEmpty(narrowWidthStr) && double.TryParse(narrowWidthStr, out double nrw))
                    narrowWidth = nrw;

                var charGapStr = config[$"FontSettings:{supportedFont}:CharacterGapMM"];
                if (!string.IsNullOrEmpty(charGapStr) && double.TryParse(charGapStr, out double cg))
                    charGap = cg;

                var spaceGapStr = config[$"FontSettings:{supportedFont}:SpaceGapMM"];
                if (!string.IsNullOrEmpty(spaceGapStr) && double.TryParse(spaceGapStr, out double sg))
                    spaceGap = sg;

                var lineSpacingStr = config[$"FontSettings:{supportedFont}:LineSpacing"];
                if (!string.IsNullOrEmpty(lineSpacingStr) && double.TryParse(lineSpacingStr, out double ls))
                    lineSpacing = ls;
            }
            catch (Exception) { }

            return (charHeight, normalWidth, narrowWidth, charGap, spaceGap, lineSpacing);
        }

        /// <summary>
        /// Draws a safe zone mask behind the registration number to obscure underlying border elements.
        /// </summary>
        private static void DrawSafeZoneMask(XGraphics gfx, RegistrationPlate plate, double widthMm, double heightMm, double mmToPt, bool isRearPlate)
        {
            // An empty or whitespace registration produces no mask, which matches
            // DrawRegistrationNumber drawing nothing in that case.
            if (string.IsNullOrWhiteSpace(plate.RegistrationNumber)) return;

            var template = plate.Plate;
            if (template == null) return;

            // Padding in millimetres added on every side of the text bounds.
            double threshold = 7.0;
            try
            {
                var safeZoneThresholdStr = App.Configuration["ApiSettings:SafeZoneThreshold"];
                if (!string.IsNullOrEmpty(safeZoneThresholdStr) && double.TryParse(safeZoneThresholdStr, out double t))
                    threshold = t;
            }
            catch { }

            string regNum = plate.RegistrationNumber.Trim().ToUpper();
            // On two-line templates each space becomes a line break, so "AB12 CDE" gives "AB12"
            // and "CDE". A number without a space stays on one line. This split must match the one
            // in DrawRegistrationNumber.
            string[] lines = template.NumberOfLines == 2 
                ? regNum.Replace(" ", "\n").Split('\n') 
                : new[] { regNum };

            var (charHeight, normalWidth, narrowWidth, charGap, spaceGap, lineSpacing) = GetFontSettings(template.FontName ?? "Standard");

            // Example: two 79 mm lines with 19 mm spacing give 177 mm in total. A single line on a
            // 111 mm plate gives startY = (111 − 79) / 2 = 16 mm.
            double totalTextHeight = lines.Length * charHeight + (lines.Length - 1) * lineSpacing;
            double startY = (heightMm - totalTextHeight) / 2; // Centered vertically

            double flagOffset = 0;
            if (plate.HasFlag)
            {
                // The offset is half the configured FlagOffsetMM. It is 22.5 mm when the setting
                // is missing or unparsable, or when reading it throws. Unlike DrawDealerInfo, it
                // applies to two-line plates as well.
                try 
                {
                    var flagOffsetStr = App.Configuration["ApiSettings:FlagOffsetMM"];
                    // 22.5 mm when the setting is missing, as in DrawRegistrationNumber.
                    if (!string.IsNullOrEmpty(flagOffsetStr) && double.TryParse(flagOffsetStr, out double fo))
                        flagOffset = fo / 2.0;
                    else
                        flagOffset = 22.5;
                }
                catch { flagOffset = 22.5; }
            }

            // A null FlagPosition is treated as "Both".
            string flagPosition = plate.FlagPosition ?? "Both";
            // Start values chosen so that the first line sets both extremes.
            double minX = double.MaxValue;
            double maxX = double.MinValue;

            for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
            {
                string line = lines[lineIdx];
                double lineWidth = 0;
                // A space adds only spaceGap. The characters I, i and 1 use the narrow width and
                // all other characters the normal width. charGap is added only between two
                // adjacent non-space characters. Example with the defaults, "AB12": 50 + 11 + 50 +
                // 11 + 14 + 11 + 50 = 197 mm.
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    bool isLastChar = (i == line.Length - 1);
                    char? nextChar = isLastChar ? null : line[i + 1];

                    if (c == ' ')
                    {
                        lineWidth += spaceGap;
                    }
                    else
                    {
                        lineWidth += (c == 'I' || c == 'i' || c == '1') ? narrowWidth : normalWidth;
                        if (!isLastChar && nextChar != ' ')
                            lineWidth += charGap;
                    }
                }

                // Apply flag offset to each line individually!
                bool shiftLine = false;
                if (flagOffset > 0)
                {
                    // On two-line plates, FlagPosition decides which line shifts, and any value
                    // other than Both, Top or Bottom shifts neither line. A single line always
                    // shifts when there is an offset.
                    if (lines.Length == 2)
                    {
                        if (flagPosition == "Both") shiftLine = true;
                        else if (flagPosition == "Top" && lineIdx == 0) shiftLine = true;
                        else if (flagPosition == "Bottom" && lineIdx == 1) shiftLine = true;
                    }
                    else
                    {
                        shiftLine = true; // Single line usually has both position
                    }
                }

                // Example: a 197 mm line on a 520 mm plate starts at 161.5 mm, or at 184 mm with
                // the 22.5 mm offset.
                double lineStartX = (widthMm - lineWidth) / 2;
                if (shiftLine) lineStartX += flagOffset;

                // The bounds are the union over all lines, so the mask spans the widest extent of
                // either line.
                if (lineStartX < minX) minX = lineStartX;
                if (lineStartX + lineWidth > maxX) maxX = lineStartX + lineWidth;
            }

            double regNumStartY = startY;
            double regNumEndY = startY + totalTextHeight;

            // Pads the bounds by the threshold, then clamps them to the page. Example: with minX
            // 161.5, maxX 358.5, startY 16 and a threshold of 7, the mask has left 154.5, width
            // 211, top 9 and height 93 (all in mm).
            double left = Math.Max(0, minX - threshold);
            double top = Math.Max(0, regNumStartY - threshold);
            double width = Math.Min(widthMm - left, (maxX - minX) + 2 * threshold);
            double height = Math.Min(heightMm - top, (regNumEndY - regNumStartY) + 2 * threshold);

            // Matches the page background, so the mask only hides what lies beneath it.
            var maskBrush = isRearPlate 
                ? (XBrush)new XSolidBrush(XColor.FromArgb(255, 255, 215, 0)) 
                : (XBrush)XBrushes.White;
            gfx.DrawRectangle(maskBrush, left * mmToPt, top * mmToPt, width * mmToPt, height * mmToPt);
        }

        /// <summary>
        /// Draws the registration number text using SVG character glyphs.
        /// </summary>
        private static void DrawRegistrationNumber(XGraphics gfx, RegistrationPlate plate, double widthMm, double heightMm, double mmToPt)
        {
            if (string.IsNullOrWhiteSpace(plate.RegistrationNumber)) return;
            var template = plate.Plate;
            if (template == null) return;

            // Same normalisation and split as the mask, which keeps the glyphs inside the mask
            // rectangle.
            string regNum = plate.RegistrationNumber.Trim().ToUpper();
            string[] lines = template.NumberOfLines == 2 ? regNum.Replace(" ", "\n").Split('\n') : new[] { regNum };

            // The raw template name is passed on to RenderCharacter for the glyph lookup.
            // GetFontSettings only tells apart "Motorcycle" and everything else.
            string fontName = template.FontName ?? "Standard";
            var (charHeight, normalWidth, narrowWidth, charGap, spaceGap, lineSpacing) = GetFontSettings(fontName);

            double flagOffset = 0;
            // Same offset rule as DrawSafeZoneMask: half the configured value, or 22.5 mm as the
            // fallback.
            if (plate.HasFlag)
            {
                try
                {
                    var flagOffsetStr = App.Configuration["ApiSettings:FlagOffsetMM"];
                    if (!string.IsNullOrEmpty(flagOffsetStr) && double.TryParse(flagOffsetStr, out double fo))
                        flagOffset = fo / 2.0;
                    else
                        flagOffset = 22.5;
                }
                catch { flagOffset = 22.5; }
            }

            // Same vertical centring as the mask. Each line then sits one charHeight plus
            // lineSpacing below the previous one.
            double totalHeight = lines.Length * charHeight + (lines.Length - 1) * lineSpacing;

            double startY = (heightMm - totalHeight) / 2;

            for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
            {
                string line = lines[lineIdx];

                double lineWidth = 0;
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    bool isLastChar = (i == line.Length - 1);
                    char? nextChar = isLastChar ? null : line[i + 1];

                    if (c == ' ')
                    {
                        lineWidth += spaceGap;
                    }
                    else
                    {
                        lineWidth += (c == 'I' || c == 'i' || c == '1') ? narrowWidth : normalWidth;
                        if (!isLastChar && nextChar != ' ')
                            lineWidth += charGap;
                    }
                }

                bool shiftLine = false;
                if (flagOffset > 0)
                {
                    // FlagPosition is read only when an offset applies.
                    string flagPosition = plate.FlagPosition ?? "Both";
                    if (lines.Length == 2)
                    {
                        if (flagPosition == "Both") shiftLine = true;
                        else if (flagPosition == "Top" && lineIdx == 0) shiftLine = true;
                        else if (flagPosition == "Bottom" && lineIdx == 1) shiftLine = true;
                    }
                    else
                    {
                        shiftLine = true;
                    }
                }

                // The same start-position formula as the mask, so every line lands on the area the
                // mask cleared.
                double lineStartX = (widthMm - lineWidth) / 2;
                if (shiftLine) lineStartX += flagOffset;

                // Y position for this line: top of character cell in mm
                double lineY = startY + lineIdx * (charHeight + lineSpacing);

                // With the defaults, lineY puts the second line at startY + 98 mm. This second
                // pass repeats the advance rules of the width pass and places each glyph at
                // currentX.
                double currentX = lineStartX;
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    bool isLastChar = (i == line.Length - 1);
                    char? nextChar = isLastChar ? null : line[i + 1];

                    if (c == ' ')
                    {
                        currentX += spaceGap;
                    }
                    else
                    {
                        // Each glyph is drawn in a box of its own width and the full character
                        // height, converted to points.
                        double charWidth = (c == 'I' || c == 'i' || c == '1') ? narrowWidth : normalWidth;

                        // Render character (convert mm to points)
                        SvgCharacterPdfHelper.RenderCharacter(gfx, c, currentX * mmToPt, lineY * mmToPt, charHeight * mmToPt, charWidth * mmToPt, fontName);

                        currentX += charWidth;

                        // No gap is added before a space or after the last character, so the final
                        // advance equals the lineWidth computed above.
                        if (!isLastChar && nextChar != ' ')
                        {
                            currentX += charGap;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws dealer name and/or postcode text on the PDF plate.
        /// When both are present, the dealer name block contains the name text centred,
        /// and the postcode block sits to the right of it.
        /// </summary>
        private static void DrawDealerInfo(XGraphics gfx, RegistrationPlate plate, double widthMm, double heightMm, double mmToPt, bool isRearPlate)
        {
            bool hasDealerName = !string.IsNullOrWhiteSpace(plate.DealerName);
            bool hasPostcode = !string.IsNullOrWhiteSpace(plate.Postcode);
            // Nothing is drawn when neither a dealer name nor a postcode is present.
            if (!hasDealerName && !hasPostcode) return;

            var nameFontBrush = new XSolidBrush(ColourHelper.ToXColor(plate.DealerNameColour));
            var postcodeFontBrush = new XSolidBrush(ColourHelper.ToXColor(plate.PostCodeColour));

            // Flag-aware centering offset (in points)
            double flagOffsetPt = 0;
            // The flag shift applies only to single-line plates that have a usable FlagOffsetMM,
            // at half that value in points. When the setting is missing, there is no default here.
            bool isTwoLines = plate.Plate?.NumberOfLines == 2;

            if (plate.HasFlag && !isTwoLines)
            {
                try
                {
                    var flagStr = App.Configuration["ApiSettings:FlagOffsetMM"];
                    if (!string.IsNullOrEmpty(flagStr) && double.TryParse(flagStr, out double flagMM))
                        flagOffsetPt = (flagMM / 2.0) * mmToPt;
                }
                catch { }
            }

            // The background matches the page colour, so the padded rectangles hide any border
            // lines behind the text.
            var bgBrush = isRearPlate ? (XBrush)new XSolidBrush(XColor.FromArgb(255, 255, 215, 0)) : (XBrush)XBrushes.White;

            if (hasDealerName)
            {
                // A zero or negative size falls back to 14. The bold and italic flags are combined
                // into one style, and a null font name falls back to Arial.
                double nameFontSize = plate.DealerNameFontSize > 0 ? plate.DealerNameFontSize : 14;
                var nameFontStyle = XFontStyleEx.Regular;
                if (plate.DealerNameFontBold) nameFontStyle |= XFontStyleEx.Bold;
                if (plate.DealerNameFontItalic) nameFontStyle |= XFontStyleEx.Italic;
                var nameFont = new XFont(plate.DealerNameFontName ?? "Arial", nameFontSize, nameFontStyle);
                XSize nameSize = gfx.MeasureString(plate.DealerName, nameFont);

                // Horizontal gap between the name block and the postcode block.
                double gapPt = plate.BottomLineGapMm * mmToPt;

                XSize postcodeSize = XSize.Empty;
                XFont postcodeFont = null;
                string[] pdfPostcodeLines = Array.Empty<string>();
                double pdfPostcodeLinePitch = 0;
                if (hasPostcode)
                {
                    double fontSize = plate.PostCodeFontSize > 0 ? plate.PostCodeFontSize : 14;
                    var fontStyle = XFontStyleEx.Regular;
                    if (plate.PostCodeFontBold) fontStyle |= XFontStyleEx.Bold;
                    if (plate.PostCodeFontItalic) fontStyle |= XFontStyleEx.Italic;
                    postcodeFont = new XFont(plate.PostCodeFontName ?? "Arial", fontSize, fontStyle);
                    pdfPostcodeLines = PostcodeLayout.Split(plate.Postcode, plate.PostCodeTwoLines);
                    pdfPostcodeLinePitch = PostcodeLayout.LinePitch(fontSize);
                    // postcodeSize takes the widest line's width and the height of the last line
                    // measured.
                    foreach (var pLine in pdfPostcodeLines)
                    {
                        XSize ls = gfx.MeasureString(pLine, postcodeFont);
                        postcodeSize = new XSize(Math.Max(postcodeSize.Width, ls.Width), ls.Height);
                    }
                }

                // Total width: the name block, plus the gap and postcode when the postcode is shown.
                double totalWidthPt = nameSize.Width;
                // The name and postcode are centred as one group, and that group is then moved by
                // the flag shift. Example: on a 1474 pt page, a 200 pt name, a 10 pt gap and a 60
                // pt postcode give a left edge of (1474 − 270) / 2 = 602 pt and a name centre of
                // 702 pt.
                if (hasPostcode) totalWidthPt += gapPt + postcodeSize.Width;

                double nameBlockLeftPt = (widthMm * mmToPt - totalWidthPt) / 2.0 + flagOffsetPt;
                double nameCenterX = nameBlockLeftPt + nameSize.Width / 2.0; // centre of name TextBlock

                // 0.26458 is 25.4 / 96, so this converts an offset given in 1/96-inch units to
                // millimetres.
                double dealerOffsetYMm = plate.DealerYPosition * 0.26458;
                // The name's bottom sits 2.5 mm above the plate's bottom edge. Because y grows
                // downwards on the page, a positive DealerYPosition moves the name lower.
                double textBottomPt = (heightMm - 2.5) * mmToPt;
                double nameY = textBottomPt - nameSize.Height + dealerOffsetYMm * mmToPt;

                // Background rectangle for dealer name
                var nameBgRect = new XRect(
                    nameCenterX - nameSize.Width / 2.0 - 3 * mmToPt,
                    nameY - 1.5 * mmToPt,
                    nameSize.Width + 6 * mmToPt,
                    nameSize.Height + 3 * mmToPt);
                // Padding is 3 mm on each side and 1.5 mm above and below. Every rectangle is
                // drawn before any text, so no patch covers text drawn earlier.
                gfx.DrawRectangle(bgBrush, nameBgRect);

                // Near line alignment makes the y coordinate the top of the text.
                var nameCenterFmt = new XStringFormat { Alignment = XStringAlignment.Center, LineAlignment = XLineAlignment.Near };

                // The postcode is centred in its own block to the right of the name block.
                double postcodeCenterX = 0;
                double postcodeY = 0;
                if (hasPostcode)
                {
                    // The postcode's centre lies past the name, plus the gap, plus half the widest
                    // postcode line.
                    postcodeCenterX = nameBlockLeftPt + nameSize.Width + gapPt + postcodeSize.Width / 2.0;
                    double nameBottomY = nameY + nameSize.Height;
                    double postcodeOffsetYMm = plate.PostCodeYPosition * 0.26458;
                    // The last postcode line's bottom lines up with the name's bottom, and
                    // PostCodeYPosition, in the same 1/96-inch units, is then added.
                    postcodeY = nameBottomY - postcodeSize.Height + postcodeOffsetYMm * mmToPt;
                    // Background rectangle for each postcode line
                    for (int pi = 0; pi < pdfPostcodeLines.Length; pi++)
                    {
                        // Lines stack upwards: the last line sits at postcodeY and each earlier
                        // line one pitch higher. A 14 pt font gives a pitch of 11.9 pt.
                        double lineY = postcodeY - (pdfPostcodeLines.Length - 1 - pi) * pdfPostcodeLinePitch;
                        double lineW = gfx.MeasureString(pdfPostcodeLines[pi], postcodeFont).Width;
                        var pcRect = new XRect(
                            postcodeCenterX - lineW / 2.0 - 3 * mmToPt,
                            lineY - 1.5 * mmToPt,
                            lineW + 6 * mmToPt,
                            postcodeSize.Height + 3 * mmToPt);
                        gfx.DrawRectangle(bgBrush, pcRect);
                    }
                }

                // The text goes down only after all the background rectangles, in both branches.
                gfx.DrawString(plate.DealerName, nameFont, nameFontBrush, nameCenterX, nameY, nameCenterFmt);

                if (hasPostcode)
                {
                    for (int pi = 0; pi < pdfPostcodeLines.Length; pi++)
                    {
                        double lineY = postcodeY - (pdfPostcodeLines.Length - 1 - pi) * pdfPostcodeLinePitch;
                        gfx.DrawString(pdfPostcodeLines[pi], postcodeFont, postcodeFontBrush, postcodeCenterX, lineY, nameCenterFmt);
                    }
                }
                // This return keeps the postcode-only branch from also running.
                return;
            }
            else if (hasPostcode)
            {
                // Postcode only, no dealer name — draw centred
                double fontSize = plate.PostCodeFontSize > 0 ? plate.PostCodeFontSize : 14;
                var fontStyle = XFontStyleEx.Regular;
                if (plate.PostCodeFontBold) fontStyle |= XFontStyleEx.Bold;
                if (plate.PostCodeFontItalic) fontStyle |= XFontStyleEx.Italic;
                var postcodeFont = new XFont(plate.PostCodeFontName ?? "Arial", fontSize, fontStyle);
                // Measures the whole unsplit postcode. Its height serves every line's background
                // rectangle, and it also sets the bottom position.
                XSize postcodeSize = gfx.MeasureString(plate.Postcode, postcodeFont);

                double centerX = widthMm * mmToPt / 2.0 + flagOffsetPt;
                double postcodeOffsetYMm = plate.PostCodeYPosition * 0.26458;
                // In the postcode-only case the text sits 3.0 mm above the bottom edge, not 2.5
                // mm.
                double textBottomPt = (heightMm - 3.0) * mmToPt;
                double postcodeY = textBottomPt - postcodeSize.Height + postcodeOffsetYMm * mmToPt;

                var postcodeLines = PostcodeLayout.Split(plate.Postcode, plate.PostCodeTwoLines);
                double postcodeLinePitch = PostcodeLayout.LinePitch(fontSize);

                // Backgrounds first so no rectangle covers an earlier line's text
                for (int pi = 0; pi < postcodeLines.Length; pi++)
                {
                    double lineY = postcodeY - (postcodeLines.Length - 1 - pi) * postcodeLinePitch;
                    double lineW = gfx.MeasureString(postcodeLines[pi], postcodeFont).Width;
                    var pcRect = new XRect(
                        centerX - lineW / 2.0 - 3 * mmToPt,
                        lineY - 1.5 * mmToPt,
                        lineW + 6 * mmToPt,
                        postcodeSize.Height + 3 * mmToPt);
                    gfx.DrawRectangle(bgBrush, pcRect);
                }

                var centerFmt = new XStringFormat { Alignment = XStringAlignment.Center, LineAlignment = XLineAlignment.Near };

                for (int pi = 0; pi < postcodeLines.Length; pi++)
                {
                    double lineY = postcodeY - (postcodeLines.Length - 1 - pi) * postcodeLinePitch;
                    gfx.DrawString(postcodeLines[pi], postcodeFont, postcodeFontBrush, centerX, lineY, centerFmt);
                }
            }
        }

        /// <summary>
        /// Draws the BSAU code at bottom-right on the PDF plate.
        /// </summary>
        private static void DrawBsauCode(XGraphics gfx, string bsauCode, double widthMm, double heightMm, double mmToPt, bool isRearPlate, int bsauOffsetMm)
        {
            // Repeats the caller's whitespace check so the method stands on its own.
            if (string.IsNullOrWhiteSpace(bsauCode)) return;

            // The font is fixed at Arial 12, independent of the plate's own font settings.
            var bsauFont = new XFont("Arial", 12);
            XSize bsauSize = gfx.MeasureString(bsauCode, bsauFont);

            // The anchor sits 20 mm plus the template's offset in from the right edge and 3.5 mm
            // up from the bottom. Example: a 520 mm plate with offset 0 gives rightX = 500 mm,
            // about 1417.3 pt.
            double rightX = (widthMm - 20 - bsauOffsetMm) * mmToPt;
            double bottomY = (heightMm - 3.5) * mmToPt;

            XBrush bsauBackgroundBrush = isRearPlate ? new XSolidBrush(XColor.FromArgb(255, 255, 215, 0)) : XBrushes.White;
            XBrush bsauTextBrush = XBrushes.Black;

            // The background rectangle has 2 mm of padding on every side of the measured text.
            var bsauBgRect = new XRect(
                rightX - bsauSize.Width - 2 * mmToPt,
                bottomY - bsauSize.Height - 2 * mmToPt,
                bsauSize.Width + 4 * mmToPt,
                bsauSize.Height + 4 * mmToPt);
            gfx.DrawRectangle(bsauBackgroundBrush, bsauBgRect);

            // Far/Far alignment makes (rightX, bottomY) the bottom-right corner of the text.
            var bsauFormat = new XStringFormat
            {
                Alignment = XStringAlignment.Far,
                LineAlignment = XLineAlignment.Far
            };
            gfx.DrawString(bsauCode, bsauFont, bsauTextBrush, rightX, bottomY, bsauFormat);
        }

        /// <summary>
        /// Gets the width of a specific character in mm.
        /// </summary>
        /// <param name="c">The character.</param>
        /// <param name="defaultWidthMm">Fallback width.</param>
        /// <param name="fontName">Font style name ('Standard' or 'Motorcycle').</param>
        private static double GetCharacterWidthMm(char c, double defaultWidthMm, string fontName = "Standard")
        {
            // Reads the narrow width from the font settings for I, i and 1, which means a
            // configuration read on each call. Every other character gets the caller's default
            // width.
            if (c == 'I' || c == 'i' || c == '1') return GetFontSettings(fontName).narrowWidth;
            return defaultWidthMm;
        }
    }
}
