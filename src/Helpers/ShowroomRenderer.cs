using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Helpers;

/// <summary>
/// Draws a ShowroomDocument with WPF drawing primitives. Inputs are in document millimetres.
/// One unit of the drawing coordinate space is one mm; the scale is applied via a transform.
/// </summary>
public static class ShowroomRenderer
{
    public delegate ImageSource? ImageResolver(string? imageHash);

    /// <summary>Millimetres per typographic point (1 pt = 1/72 inch).</summary>
    private const double MmPerPoint = 25.4 / 72.0;

    private const double MmPerInch = 25.4;

    /// <summary>WPF device-independent units (1/96 inch) per millimetre.</summary>
    private const double DipsPerMm = 96.0 / 25.4;

    /// <summary>Draws at <paramref name="pxPerMm"/> drawing units per mm.</summary>
    public static void Render(ShowroomDocument doc, DrawingContext dc, double pxPerMm, ImageResolver? imageResolver = null)
        => Render(doc, dc, pxPerMm, new ShowroomRenderOptions { Images = imageResolver, DevicePixelsPerMm = pxPerMm });

    /// <summary>
    /// Draws at <paramref name="unitsPerMm"/> drawing units per mm without baking the scale into the
    /// vectors: geometry, text and positions stay simple mm coordinates and the mm-to-surface
    /// transform is applied once.
    /// </summary>
    public static void Render(ShowroomDocument doc, DrawingContext dc, double unitsPerMm, ShowroomRenderOptions options)
    {
        // Everything is clipped to the stage, so elements extending past the edge are cut at the artboard.
        var stage = new Rect(0, 0, doc.WidthMm, doc.HeightMm);
        // The scale is pushed first so the clip and background rectangle below are given in mm.
        // The pops at the end undo them in reverse order.
        dc.PushTransform(new ScaleTransform(unitsPerMm, unitsPerMm));
        dc.PushClip(new RectangleGeometry(stage));
        dc.DrawRectangle(BrushFor(doc.BackgroundColour) ?? Brushes.White, null, stage);
        foreach (var el in doc.Elements)
        {
            if (!el.Visible) continue;
            // Skip lets the caller leave chosen elements out of this drawing.
            if (options.Skip?.Invoke(el) == true) continue;
            RenderElement(el, dc, options);
        }
        dc.Pop(); // clip
        dc.Pop(); // scale
    }

    /// <summary>
    /// Rasterises the document at the requested print <paramref name="dpi"/>.
    /// The result is frozen and dpi-stamped so it hits the printer at the promised size.
    /// Throws InvalidOperationException if the document has no size.
    /// </summary>
    public static RenderTargetBitmap RenderToBitmap(ShowroomDocument doc, double dpi, ImageResolver? imageResolver = null)
        => RenderToBitmap(doc, dpi, new ShowroomRenderOptions { Images = imageResolver, DevicePixelsPerMm = dpi / MmPerInch });

    public static RenderTargetBitmap RenderToBitmap(ShowroomDocument doc, double dpi, ShowroomRenderOptions options)
    {
        if (doc.WidthMm <= 0 || doc.HeightMm <= 0) throw new InvalidOperationException("Design has no size.");
        var pxPerMm = dpi / MmPerInch;
        // For example, 210 mm at 300 dpi is 2480.3 px, which rounds to 2480. Max(1, …) keeps a
        // tiny design at least one pixel wide and high.
        var pixelW = Math.Max(1, (int)Math.Round(doc.WidthMm * pxPerMm));
        var pixelH = Math.Max(1, (int)Math.Round(doc.HeightMm * pxPerMm));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            // Draw in WPF's 96-DPI device-independent space; the bitmap below carries the print DPI,
            // so every mm maps to millimetres * (dpi / 25.4) pixels.
            Render(doc, dc, DipsPerMm, options);
        // The bitmap's dpi scales the 96-DPI drawing by dpi/96, which together with DipsPerMm
        // gives dpi/25.4 pixels per mm.
        var bmp = new RenderTargetBitmap(pixelW, pixelH, dpi, dpi, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // A frozen bitmap can be handed to other threads.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Draws one element with its opacity, rotation, mirroring and shadow.</summary>
    private static void RenderElement(ShowroomElement element, DrawingContext dc, ShowroomRenderOptions options)
    {
        // Rect rejects negative sizes, so negative widths and heights are clamped to an empty box.
        var box = new Rect(element.X, element.Y, Math.Max(0, element.Width), Math.Max(0, element.Height));

        int extraState = 0;
        if (element.Opacity < 1)
        {
            dc.PushOpacity(Math.Clamp(element.Opacity, 0, 1));
            extraState++;
        }
        // Rotation is pushed before mirroring, so the mirror applies inside the rotated frame.
        // Both use the box centre.
        if (Math.Abs(element.RotationDeg) > 0.0001)
        {
            dc.PushTransform(new RotateTransform(element.RotationDeg, box.X + box.Width / 2, box.Y + box.Height / 2));
            extraState++;
        }
        if (element.MirrorX || element.MirrorY)
        {
            dc.PushTransform(new ScaleTransform(element.MirrorX ? -1 : 1, element.MirrorY ? -1 : 1, box.X + box.Width / 2, box.Y + box.Height / 2));
            extraState++;
        }
        // The shadow is drawn after the rotation and mirror are pushed, so its offset turns and
        // flips with the element. It is drawn before the content so the content covers it.
        if (!string.IsNullOrWhiteSpace(element.ShadowColour) && SupportsShadow(element))
            DrawShadow(element, dc, box);

        switch (element)
        {
            case RectElement r:
                dc.DrawRoundedRectangle(FillBrush(r.Fill, r.FillGradient), PenFor(r), box, r.CornerRadiusMm, r.CornerRadiusMm);
                break;
            case QrElement q:
                RenderQr(q, dc, box);
                break;
            case PolygonElement pg:
                dc.DrawGeometry(FillBrush(pg.Fill, pg.FillGradient), PenFor(pg), PolygonGeometry(pg, box));
                break;
            case PathElement pe:
                var peGeom = PathGeometry(pe, box);
                // Unparseable or empty path data draws the placeholder instead of nothing.
                if (peGeom == null) { DrawUnsupportedPlaceholder(dc, box); break; }
                dc.DrawGeometry(FillBrush(pe.Fill, pe.FillGradient), PenFor(pe), peGeom);
                break;
            case EllipseElement ee:
                dc.DrawEllipse(FillBrush(ee.Fill, ee.FillGradient), PenFor(ee),
                    new Point(box.X + box.Width / 2, box.Y + box.Height / 2), box.Width / 2, box.Height / 2);
                break;
            case LineElement l:
            {
                // A line runs diagonally across its box; FlipVertical runs it bottom-left to top-right.
                var pen = PenFor(l);
                // A line has no fill, so without a usable stroke it draws nothing.
                if (pen == null) break;
                var start = l.FlipVertical ? box.BottomLeft : box.TopLeft;
                var end = l.FlipVertical ? box.TopRight : box.BottomRight;
                dc.DrawLine(pen, start, end);
                break;
            }
            case TextElement t:
                RenderText(t, dc, box);
                break;
            case ImageElement img:
                RenderImage(img, dc, box, options);
                break;
            case UnknownElement:
                // Placeholder: the on-screen canvas and exports must never silently drop content.
                DrawUnsupportedPlaceholder(dc, box);
                break;
        }
        // Pops exactly the opacity and transforms pushed above, in reverse order.
        for (int i = 0; i < extraState; i++) dc.Pop();
    }

    private static void RenderText(TextElement text, DrawingContext dc, Rect box)
    {
        if (text.HasShapeEffects)
        {
            RenderTextShape(text, dc, box);
            return;
        }
        var ft = BuildFormattedText(text);
        if (ft == null) return;
        dc.DrawText(ft, box.TopLeft);
    }

    /// <summary>Formatted text for a straight text element, wrapped to its width; null when there is nothing to draw.</summary>
    private static FormattedText? BuildFormattedText(TextElement text)
    {
        if (string.IsNullOrEmpty(text.Text) || text.FontSizePt <= 0) return null;
        var ft = new FormattedText(
            text.Text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(ShowroomFontCatalog.Resolve(text.FontName), text.Italic ? FontStyles.Italic : FontStyles.Normal,
                text.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            text.FontSizePt * MmPerPoint, BrushFor(text.Colour) ?? Brushes.Black, 1.0);
        // Keeps the wrap width positive even for a zero-width box.
        ft.MaxTextWidth = Math.Max(text.Width, 0.01);
        ft.TextAlignment = text.Alignment switch
        {
            "Center" => TextAlignment.Center,
            "Right" => TextAlignment.Right,
            _ => TextAlignment.Left,
        };
        // A spacing of 1, zero or less keeps the font's own line height. At 12 pt, a spacing of
        // 1.5 gives 6.35 mm.
        if (Math.Abs(text.LineSpacing - 1.0) > 0.001 && text.LineSpacing > 0)
            ft.LineHeight = text.FontSizePt * MmPerPoint * text.LineSpacing;
        if (text.Underline) ft.SetTextDecorations(TextDecorations.Underline);
        return ft;
    }

    /// <summary>Fits the box height to the rendered text so it never clips glyphs. Arc text measures its bound.</summary>
    public static void AutoSizeText(TextElement text)
    {
        if (text.IsArc)
        {
            var arcHeight = ArcHeight(text);
            // A zero arc height means nothing could be laid out, so straight measurement is used
            // instead.
            if (arcHeight > 0) { text.Height = arcHeight; return; }
        }
        var ft = BuildFormattedText(text);
        if (ft != null) text.Height = ft.Height;
        else
        {
            var fontMm = Math.Max(text.FontSizePt, 1) * MmPerPoint;
            // With nothing to measure, the height is 1.2 times the font size, taking at least 1
            // pt. At 10 pt that is about 4.23 mm.
            text.Height = fontMm * 1.2;
        }
    }

    private static void RenderImage(ImageElement image, DrawingContext dc, Rect box, ShowroomRenderOptions options)
    {
        var source = string.IsNullOrEmpty(image.ImageHash) ? null : options.Images?.Invoke(image.ImageHash);
        if (source == null) { DrawMissingImagePlaceholder(dc, box); return; }
        var adjustments = ImageAdjustments.Of(image);
        if (!adjustments.IsNeutral)
        {
            var full = ShowroomCrop.FullSize(image);
            // Adjustments are applied at the uncropped image size in device pixels, falling back
            // to the 96-DPI rate when no device rate is given.
            var pxPerMm = options.DevicePixelsPerMm > 0 ? options.DevicePixelsPerMm : DipsPerMm;
            source = ShowroomImageAdjuster.Prepare(source, adjustments, full.Width * pxPerMm, full.Height * pxPerMm);
        }

        // Image placed in its own box, cropped from within. Mask clips to the box.
        var visibleW = 1 - image.CropLeft - image.CropRight;
        var visibleH = 1 - image.CropTop - image.CropBottom;
        // When the crops leave nothing visible, nothing is drawn, not even the missing-image
        // placeholder.
        if (visibleW <= 0.0001 || visibleH <= 0.0001) return;

        var imgW = box.Width / visibleW;
        var imgH = box.Height / visibleH;
        var imgPos = new Rect(box.X - image.CropLeft * imgW, box.Y - image.CropTop * imgH, imgW, imgH);

        // The mask clip also hides the parts of the image cropped off outside the box.
        dc.PushClip(MaskGeometry(image, box));
        dc.DrawImage(source, imgPos);
        dc.Pop();
    }

    /// <summary>
    /// QR module matrix indexed [row, column]: true = dark, false = light, quiet zone included only when the element asks for it.
    /// Returns null when the text cannot be encoded so the caller can draw a placeholder.
    /// </summary>
    public static bool[,]? QrModules(QrElement qr)
    {
        if (string.IsNullOrEmpty(qr.Text)) return null;
        // Any encoding failure, such as text too long for a code, returns null so the caller draws
        // a placeholder.
        try
        {
            var level = qr.ErrorCorrection switch
            {
                "L" => QRCoder.QRCodeGenerator.ECCLevel.L,
                "Q" => QRCoder.QRCodeGenerator.ECCLevel.Q,
                "H" => QRCoder.QRCodeGenerator.ECCLevel.H,
                _ => QRCoder.QRCodeGenerator.ECCLevel.M,
            };
            using var generator = new QRCoder.QRCodeGenerator();
            using var data = generator.CreateQrCode(qr.Text, level);
            var full = data.ModuleMatrix;            // true = dark
            // QRCoder's module matrix already carries a 4-module border on each side. It is kept
            // when QuietZone is set and cut off otherwise. A version 1 code is 29 modules with the
            // border and 21 without.
            var quiet = qr.QuietZone ? 0 : 4;        // standard quiet zone is 4 modules
            var size = full.Count - quiet * 2;
            var modules = new bool[size, size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    modules[y, x] = full[y + quiet][x + quiet];
            return modules;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Square QR code: a light backing fills the square including any quiet zone, then the dark modules on top.</summary>
    private static void RenderQr(QrElement qr, DrawingContext dc, Rect box)
    {
        var side = Math.Min(box.Width, box.Height);
        // The code is drawn as the largest square centred in the box.
        var square = new Rect(box.X + (box.Width - side) / 2, box.Y + (box.Height - side) / 2, side, side);
        var modules = QrModules(qr);
        if (modules == null) { DrawUnsupportedPlaceholder(dc, square); return; }

        var light = BrushFor(qr.LightColour);
        // Without a light colour the background stays transparent.
        if (light != null) dc.DrawRectangle(light, null, square);

        var count = modules.GetLength(0);
        // Module size in mm. For example, a 30 mm square with 29 modules gives about 1.034 mm per
        // module.
        var step = side / count;
        // One geometry group for all dark modules: a single draw call instead of one per module.
        var dark = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (int row = 0; row < count; row++)
            for (int col = 0; col < count; col++)
            {
                if (!modules[row, col]) continue;
                int run = 1;
                while (col + run < count && modules[row, col + run]) run++;
                // Extend dark runs horizontally so adjacent modules share an edge (no anti-aliasing seams).
                dark.Children.Add(new RectangleGeometry(new Rect(square.X + col * step, square.Y + row * step, run * step, step)));
                // Skip past the run; the loop's own increment lands on the first module after it.
                col += run - 1;
            }
        dark.Freeze();
        dc.DrawGeometry(BrushFor(qr.DarkColour) ?? Brushes.Black, null, dark);
    }

    /// <summary>Outline of an arrow, a star or a regular polygon inscribed in <paramref name="box"/>, in mm coordinates.</summary>
    public static Geometry PolygonGeometry(PolygonElement shape, Rect box)
    {
        var points = new List<Point>();
        double cx = box.X + box.Width / 2;
        double cy = box.Y + box.Height / 2;
        double rx = box.Width / 2;
        double ry = box.Height / 2;
        if (shape.Kind == "Arrow")
        {
            double w = box.Width;
            double h = box.Height;
            // The arrow head is at most half the width and 0.9 of the height. For example, a 40×10
            // mm box gets a 9 mm head.
            double headLength = Math.Min(w * 0.5, h * 0.9);
            double shaftHeight = h * 0.5;
            double shaftTop = box.Y + (h - shaftHeight) / 2;
            double shaftBottom = shaftTop + shaftHeight;
            double headStart = box.Right - headLength;
            points.AddRange(new[]
            {
                new Point(box.X, shaftTop),
                new Point(headStart, shaftTop),
                new Point(headStart, box.Y),
                new Point(box.Right, cy),
                new Point(headStart, box.Bottom),
                new Point(headStart, shaftBottom),
                new Point(box.X, shaftBottom),
            });
        }
        else
        {
            bool star = shape.Kind == "Star";
            int sides = Math.Clamp(shape.Sides, 3, 24);
            double innerRatio = Math.Clamp(shape.InnerRatio, 0.1, 0.95);
            int count = star ? sides * 2 : sides;
            for (int i = 0; i < count; i++)
            {
                // Starting at -π/2 puts the first vertex straight up. For a star, odd vertices are
                // the inner points.
                double angle = -Math.PI / 2 + i * 2 * Math.PI / count;
                double scale = star && i % 2 == 1 ? innerRatio : 1;
                points.Add(new Point(cx + Math.Cos(angle) * rx * scale, cy + Math.Sin(angle) * ry * scale));
            }
        }
        var figure = new PathFigure { StartPoint = points[0], IsClosed = true, IsFilled = true };
        foreach (var point in points.Skip(1))
            figure.Segments.Add(new LineSegment(point, true));
        var geometry = new PathGeometry(new[] { figure });
        geometry.Freeze();
        return geometry;
    }

    public static Geometry MaskGeometry(ImageElement image, Rect box) => image.Mask switch
    {
        "Ellipse" => new EllipseGeometry(box),
        "RoundedRectangle" => new RectangleGeometry(box,
            Math.Clamp(image.MaskRadiusMm, 0, Math.Min(box.Width, box.Height) / 2),
            Math.Clamp(image.MaskRadiusMm, 0, Math.Min(box.Width, box.Height) / 2)),
        _ => new RectangleGeometry(box),
    };

    private static void DrawUnsupportedPlaceholder(DrawingContext dc, Rect box)
    {
        // The 0.4 mm pen width is in document units, so it scales with the zoom.
        var pen = new Pen(Brushes.Gray, 0.4) { DashStyle = DashStyles.Dash };
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(64, 203, 213, 225)), pen, box);
        dc.DrawLine(pen, box.TopLeft, box.BottomRight);
        dc.DrawLine(pen, box.BottomLeft, box.TopRight);
    }

    private static void DrawMissingImagePlaceholder(DrawingContext dc, Rect box)
    {
        var pen = new Pen(Brushes.Gray, 0.4);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(241, 245, 249)), pen, box);
        dc.DrawLine(pen, box.TopLeft, box.BottomRight);
        dc.DrawLine(pen, box.BottomLeft, box.TopRight);
    }

    /// <summary>Stroke pen from the element's stroke colour and width; null when none.</summary>
    private static Pen? PenFor(ShapeElement shape)
    {
        if (shape.StrokeWidthMm <= 0) return null;
        var brush = BrushFor(shape.Stroke);
        // A width without a usable stroke colour gives no pen.
        return brush == null ? null : new Pen(brush, shape.StrokeWidthMm);
    }

    private static Brush? BrushFor(string? hex) =>
        string.IsNullOrWhiteSpace(hex) ? null : ColourHelper.ToMediaBrush(hex);

    /// <summary>Fill brush for a shape: the solid colour, or a two-stop gradient from it to FillGradient.Colour2.</summary>
    internal static Brush? FillBrush(string? colour, ShowroomGradient? gradient)
    {
        var solid = BrushFor(colour);
        // A gradient needs a solid start colour; without one the plain brush, or null, is
        // returned. An unusable Colour2 leaves the gradient a single colour.
        if (gradient == null || solid is not SolidColorBrush start) return solid;
        var end = BrushFor(gradient.Colour2) as SolidColorBrush ?? start;
        GradientBrush brush;
        if (string.Equals(gradient.Kind, "Radial", StringComparison.OrdinalIgnoreCase))
        {
            brush = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5),
                RadiusX = 0.5, RadiusY = 0.5,
            };
        }
        else
        {
            // Points are relative to the filled shape's bounds. Because y runs downward, 0° runs
            // left to right and 90° runs top to bottom.
            var angle = gradient.AngleDeg * Math.PI / 180.0;
            var dx = Math.Cos(angle) * 0.5;
            var dy = Math.Sin(angle) * 0.5;
            brush = new LinearGradientBrush
            {
                StartPoint = new Point(0.5 - dx, 0.5 - dy),
                EndPoint = new Point(0.5 + dx, 0.5 + dy),
            };
        }
        brush.GradientStops.Add(new GradientStop(start.Color, 0));
        brush.GradientStops.Add(new GradientStop(end.Color, 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>SVG path data scaled to fit <paramref name="box"/> (uniform, centred). Parsed once per distinct data string; null when unparseable.</summary>
    public static Geometry? PathGeometry(PathElement path, Rect box)
    {
        if (string.IsNullOrWhiteSpace(path.Data) || path.ViewWidth <= 0 || path.ViewHeight <= 0) return null;
        // Unparseable data is cached as null too, so it is not parsed again on every draw.
        // GetOrAdd may run ParsePath more than once for the same key under contention.
        var source = ParsedPaths.GetOrAdd(path.Data, ParsePath);
        if (source == null) return null;

        // Uniform scale, centred. For example, a 24×24 view in a 48×30 mm box gives scale 1.25, a
        // 30×30 mm drawing and 9 mm of side margin.
        var scale = Math.Min(box.Width / path.ViewWidth, box.Height / path.ViewHeight);
        if (scale <= 0) return null;
        var offsetX = box.X + (box.Width - path.ViewWidth * scale) / 2;
        var offsetY = box.Y + (box.Height - path.ViewHeight * scale) / 2;

        // The cached geometry is frozen, so its Transform cannot be set. Clone gives an unfrozen
        // copy that can take this box's transform.
        var geometry = source.Clone(); // the cache holds one shared frozen instance per data string
        geometry.Transform = new MatrixTransform(scale, 0, 0, scale, offsetX, offsetY);
        geometry.Freeze();
        return geometry;
    }

    private static Geometry? ParsePath(string data)
    {
        try
        {
            var g = Geometry.Parse(data);
            g.Freeze(); // shared across threads via the cache
            return g;
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException
            or ArgumentException or IndexOutOfRangeException) { return null; }
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Geometry?> ParsedPaths = new();

    /// <summary>
    /// Only shapes and text cast shadows.
    /// </summary>
    private static bool SupportsShadow(ShowroomElement element) =>
        element is ShapeElement || element is TextElement;

    private sealed record ArcInfo(List<(string Letter, double Width)> Letters, double Total, double Radius, double Sagitta, double LineHeight, double Baseline);

    /// <summary>
    /// Soft shadow: the element's outline is drawn offset in several translucent passes, each with a
    /// round-joined pen narrowing from the full blur width to the plain stroke. Pass opacities are
    /// normalised so the overlapping passes build up to the shadow colour's alpha rather than compounding.
    /// Without blur a single pass is drawn.
    /// </summary>
    private static void DrawShadow(ShowroomElement element, DrawingContext dc, Rect box)
    {
        // Only a solid shadow colour gives ring colours to reuse.
        if (string.IsNullOrWhiteSpace(element.ShadowColour) ||
            BrushFor(element.ShadowColour) is not SolidColorBrush shadowHue)
            return;

        Geometry? content;
        bool filled;
        double stroke;
        switch (element)
        {
            case RectElement r:
                content = new RectangleGeometry(box, r.CornerRadiusMm, r.CornerRadiusMm);
                filled = !string.IsNullOrWhiteSpace(r.Fill);
                stroke = StrokeOf(r);
                break;
            case EllipseElement ee:
                content = new EllipseGeometry(box);
                filled = !string.IsNullOrWhiteSpace(ee.Fill);
                stroke = StrokeOf(ee);
                break;
            case PolygonElement pg:
                content = PolygonGeometry(pg, box);
                filled = !string.IsNullOrWhiteSpace(pg.Fill);
                stroke = StrokeOf(pg);
                break;
            case PathElement pe:
                content = PathGeometry(pe, box);
                filled = !string.IsNullOrWhiteSpace(pe.Fill);
                stroke = StrokeOf(pe);
                break;
            case LineElement lineShape:
                content = lineShape.FlipVertical
                    ? new LineGeometry(box.BottomLeft, box.TopRight)
                    : new LineGeometry(box.TopLeft, box.BottomRight);
                filled = false;
                stroke = StrokeOf(lineShape);
                break;
            case TextElement text:
                content = TextGeometry(text, box);
                filled = true;
                stroke = text.OutlineWidthMm > 0 && !string.IsNullOrWhiteSpace(text.OutlineColour)
                    ? text.OutlineWidthMm * 2 : 0;
                break;
            default:
                return;
        }

        // An unfilled shape without a stroke has nothing to cast a shadow.
        if (content == null || (!filled && stroke <= 0)) return;
        var blur = Math.Max(0, element.ShadowBlurMm);
        // Without blur there is one pass, and its alpha works out to the shadow colour's own
        // alpha.
        int steps = blur > 0 ? 6 : 1;
        double baseAlpha = shadowHue.Color.A / 255.0, coveredAlpha = 0;
        dc.PushTransform(new TranslateTransform(element.ShadowOffsetXMm, element.ShadowOffsetYMm));
        for (int i = 0; i < steps; i++)
        {
            // Ring i faded in as (i+1)/steps; each translucent ring fades again by what stands beneath it.
            var target = baseAlpha * (i + 1) / steps;
            // Each ring sits over the rings already drawn, so its own alpha a must satisfy 1 - (1
            // - covered)(1 - a) = target. With shadow alpha 0.6 and 6 steps, ring 0 gets 0.1 and
            // ring 1 gets 1 - 0.8/0.9 ≈ 0.111, so the centre builds up to exactly 0.6. The covered
            // >= 1 branch avoids dividing by zero.
            var ringAlpha = coveredAlpha >= 1
                ? 0
                : 1 - (1 - target) / (1 - coveredAlpha);
            coveredAlpha = target;
            var ringBrush = new SolidColorBrush(Color.FromArgb(
                (byte)Math.Round(Math.Clamp(ringAlpha, 0, 1) * 255),
                shadowHue.Color.R, shadowHue.Color.G, shadowHue.Color.B));
            ringBrush.Freeze();

            // Rings narrow from stroke + 2·blur down to stroke + blur/steps. With blur 3 mm and no
            // stroke the widths are 6, 5, 4, 3, 2 and 1 mm. The pen is centred on the outline, so
            // the outermost ring reaches one blur width past the edge.
            var width = stroke + blur * 2 * (1 - (double)i / steps);
            Pen? ringPen = width > 0
                ? new Pen(ringBrush, width) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }
                : null;
            dc.DrawGeometry(filled ? ringBrush : null, ringPen, content);
        }
        dc.Pop();
    }

    /// <summary>A shape's effective stroke width for the shadow; zero without a stroke colour.</summary>
    private static double StrokeOf(ShapeElement shape) =>
        shape.StrokeWidthMm > 0 && !string.IsNullOrWhiteSpace(shape.Stroke) ? shape.StrokeWidthMm : 0;

    /// <summary>
    /// The text as contour geometry (letter outlines), for the colour fill, the outline stroke and the
    /// shadow alike. Straight text starts at the box's top-left; arced text is laid out around the box centre.
    /// </summary>
    internal static Geometry? TextGeometry(TextElement text, Rect box)
    {
        if (text.IsArc) return ArcGeometry(text, box);
        return BuildFormattedText(text)?.BuildGeometry(box.TopLeft);
    }

    /// <summary>
    /// Text drawn as geometry: the outline behind, then the fill on top.
    /// A null geometry (empty text) draws nothing.
    /// </summary>
    private static void RenderTextShape(TextElement text, DrawingContext dc, Rect box)
    {
        var geometry = TextGeometry(text, box);
        if (geometry == null) return;
        if (text.OutlineWidthMm > 0 && !string.IsNullOrWhiteSpace(text.OutlineColour)
            && BrushFor(text.OutlineColour) is { } outlineBrush)
        {
            // The pen is centred on the glyph outline and the fill covers its inner half,
            // so doubling the width leaves the full outline width showing outside.
            var pen = new Pen(outlineBrush, text.OutlineWidthMm * 2)
                { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawGeometry(null, pen, geometry);
        }
        dc.DrawGeometry(FillBrush(text.Colour, text.FillGradient) ?? Brushes.Black, null, geometry);
    }

    /// <summary>Typeface for a text element — shared by straight and arc rendering.</summary>
    private static Typeface TypefaceOf(TextElement text) => new(
        ShowroomFontCatalog.Resolve(text.FontName),
        text.Italic ? FontStyles.Italic : FontStyles.Normal,
        text.Bold ? FontWeights.Bold : FontWeights.Normal,
        FontStretches.Normal);

    private static FormattedText Letter(string letter, TextElement text, Typeface typeface) => new(
        letter, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        typeface, text.FontSizePt * MmPerPoint, Brushes.Black, 1.0);

    /// <summary>
    /// The arc layout: each letter measured on its own, the run's total length bent over the element's
    /// arc angle to give the radius, and the rise of the arc. Line breaks become spaces.
    /// Null when there is nothing to lay out.
    /// </summary>
    private static ArcInfo? MeasureArc(TextElement text)
    {
        if (string.IsNullOrEmpty(text.Text) || text.FontSizePt <= 0 || !text.IsArc) return null;
        // CRLF and LF both become a single space, because the arc has only one line.
        var chars = text.Text.Replace("\r", "").Replace('\n', ' ');
        var typeface = TypefaceOf(text);
        var letters = new List<(string Letter, double Width)>();
        double total = 0, lineHeight = 0, baseline = 0;
        // Runes keep surrogate pairs together. Each letter is measured alone, so no kerning
        // applies between letters.
        foreach (var rune in chars.EnumerateRunes())
        {
            var letter = rune.ToString();
            var ft = Letter(letter, text, typeface);
            var width = ft.WidthIncludingTrailingWhitespace;
            letters.Add((letter, width));
            total += width;
            lineHeight = Math.Max(lineHeight, ft.Height);
            baseline = Math.Max(baseline, ft.Baseline);
        }
        if (total <= 0) return null;
        var sweep = Math.Abs(text.ArcDegrees) * Math.PI / 180.0;
        // Arc length over angle. For example, 60 mm of text over 90° gives a radius of about 38.2
        // mm.
        var radius = total / sweep;
        // Rise of the arc above its chord's endpoints.
        var sagitta = radius * (1 - Math.Cos(Math.Min(sweep, 2 * Math.PI) / 2));
        return new(letters, total, radius, sagitta, lineHeight, baseline);
    }

    /// <summary>
    /// Positions each letter's outline around an arc: angular walk over its arc length (centre), then
    /// tangential placement (upright on an up-curve, upside-down on a down-curve).
    /// </summary>
    private static Geometry? ArcGeometry(TextElement text, Rect box)
    {
        var info = MeasureArc(text);
        if (info == null) return null;
        double radius = info.Radius, sagitta = info.Sagitta, baseline = info.Baseline;
        bool down = text.ArcDegrees < 0;
        // Top of the arc at the box's horizontal centre; the circle's centre sits one radius below it
        // for an up-curve, or one radius above for a down-curve.
        var apex = new Point(box.X + box.Width / 2, box.Y + (down ? sagitta : 0) + baseline);
        var anchor = new Point(apex.X, down ? apex.Y - radius : apex.Y + radius);
        var typeface = TypefaceOf(text);
        var result = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Starting at minus half the total centres the run on the top of the arc.
        double walked = -info.Total / 2;
        foreach (var (letter, width) in info.Letters)
        {
            // Each letter's angle is taken at its midpoint: arc length along the circle divided by
            // the radius.
            var angle = (walked + width / 2) / radius;
            walked += width;
            // Angle is measured from "up", positive to the right. The point sits on a circle of
            // radius r around `anchor`, so x = cx + r·sin φ and
            // y = anchor.y ∓ r·cos φ with the sign set by the curve's direction.
            var position = down
                ? new Point(anchor.X + radius * Math.Sin(angle), anchor.Y + radius * Math.Cos(angle))
                : new Point(anchor.X + radius * Math.Sin(angle), anchor.Y - radius * Math.Cos(angle));
            // The glyph is built with its baseline centre at the origin, then rotated by ±angle
            // and moved onto the arc.
            var glyph = Letter(letter, text, typeface).BuildGeometry(new Point(-width / 2, -baseline));
            // Blank glyphs such as spaces have no outline, but their width has already been
            // walked, so the gap stays.
            if (glyph == null || glyph.IsEmpty()) continue;
            var local = new TransformGroup();
            // The glyph is rotated about its baseline centre at the origin first, and only then
            // moved onto the arc.
            local.Children.Add(new RotateTransform((down ? -angle : angle) * 180 / Math.PI));
            local.Children.Add(new TranslateTransform(position.X, position.Y));
            glyph.Transform = local;
            result.Children.Add(glyph);
        }
        return result;
    }

    /// <summary>Natural size of a text element without wrapping (unconstrained width).</summary>
    public static Size MeasureUnwrapped(TextElement text)
    {
        // Without a MaxTextWidth, lines break only at explicit line breaks.
        if (string.IsNullOrEmpty(text.Text) || text.FontSizePt <= 0) return Size.Empty;
        var fontMm = text.FontSizePt * MmPerPoint;
        var ft = new FormattedText(
            text.Text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(ShowroomFontCatalog.Resolve(text.FontName), text.Italic ? FontStyles.Italic : FontStyles.Normal,
                text.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            fontMm, Brushes.Black, 1.0);
        if (Math.Abs(text.LineSpacing - 1.0) > 0.001 && text.LineSpacing > 0)
            ft.LineHeight = fontMm * text.LineSpacing;
        return new Size(ft.WidthIncludingTrailingWhitespace, ft.Height);
    }

    private static double ArcHeight(TextElement text)
    {
        var info = MeasureArc(text);
        // Full arc text height: one line height plus the rise of the arc.
        return info == null ? 0 : info.LineHeight + info.Sagitta;
    }
}
