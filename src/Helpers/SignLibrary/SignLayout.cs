using System;
using System.Collections.Generic;
using System.Windows;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Helpers.SignLibrary;

/// <summary>
/// Builds the initial co-ordinates for a sign: where the border, panel,
/// symbol and words sit on the face, and the colours each style uses. The
/// templates only describe a sign; this turns one into elements on a face, so
/// every size works.
/// </summary>
public static class SignLayout
{
    public const string Font = "Arial";

    /// <summary>
    /// A sign at least this many times as wide as it is tall is an oblong:
    /// the symbol stands up beside the words, not over them. Square and
    /// circular signs keep the column.
    /// </summary>
    public const double OblongRatio = 1.6;

    /// <summary>
    /// A zero or negative height is never oblong, and the division by zero is never reached.
    /// </summary>
    public static bool IsOblong(double widthMm, double heightMm) =>
        heightMm > 0 && widthMm / heightMm >= OblongRatio;

    private const string White = "#FFFFFF";
    private const string Black = "#000000";
    private const string Red = "#D7262B";
    private const string Yellow = "#FFD100";
    private const string Blue = "#1F5FAD";
    private const string Green = "#0B8A47";

    /// <summary>The colours a sign uses in colour mode.</summary>
    private static Palette PaletteFor(SignTemplate sign, SignColours mode)
    {
        if (mode == SignColours.BlackAndWhite)
        {
            // A symbol that sits on a panel is white on a black panel.
            var onPanel = sign.Style is SignStyle.Mandatory or SignStyle.SafeCondition or SignStyle.Information;
            // In black and white the frames are black and the triangle's inside is white. Only the
            // panel styles get a panel colour.
            return new Palette(White, Black, Black, Black, onPanel ? White : Black, onPanel ? Black : null, Black, White);
        }

        return sign.Style switch
        {
            SignStyle.Prohibition or SignStyle.Limit => new(White, Red, Black, Red, Black, null, Black, Yellow),
            SignStyle.Warning => new(Yellow, Black, Black, Red, Black, null, Black, Yellow),
            SignStyle.Mandatory => new(White, Blue, Black, Red, White, Blue, Black, Yellow),
            SignStyle.SafeCondition => new(Green, White, White, Red, White, null, Black, Yellow),
            SignStyle.Information => new(White, Blue, Black, Red, White, Blue, Black, Yellow),
            SignStyle.Banner => new(sign.Accent, White, White, Red, White, null, Black, Yellow),
            _ => new(White, Black, Black, Red, Black, null, Black, Yellow)
        };
    }

    public static ShowroomDocument Build(
        SignTemplate sign, double widthMm, double heightMm, SignColours mode, int? plateTemplateId = null)
    {
        // One minimum, matching what the app accepts, so a designed sign opens
        // at the size it was drawn at; anything smaller is drawn to scale and
        // unreadable, which the designer is for catching.
        widthMm = Math.Clamp(widthMm, 10, 5000);
        heightMm = Math.Clamp(heightMm, 10, 5000);
        var palette = PaletteFor(sign, mode);
        var doc = new ShowroomDocument
        {
            Name = sign.Name, WidthMm = widthMm, HeightMm = heightMm,
            PlateTemplateId = plateTemplateId, BackgroundColour = palette.Background
        };
        // The border's offset, stroke and corner radius scale from the shorter side, so they keep
        // their proportions on any shape.
        var shorter = Math.Min(widthMm, heightMm);

        // The face's own border, inset a little from the edge.
        var borderOffset = shorter * 0.04;
        doc.Elements.Add(new RectElement
        {
            Name = "Border",
            X = borderOffset, Y = borderOffset,
            Width = widthMm - borderOffset * 2, Height = heightMm - borderOffset * 2,
            Fill = null, Stroke = palette.Border, StrokeWidthMm = Math.Max(0.5, shorter * 0.022),
            CornerRadiusMm = shorter * 0.06
        });

        // Content is kept clear of the border's offset, its stroke and its corner radius, so
        // nothing touches a rounded corner. For example, a 300 × 200 sign gives 8 + 4.4 + 12 =
        // 24.4 mm, leaving 251.2 × 151.2 mm.
        var inset = borderOffset + Math.Max(0.5, shorter * 0.022) + shorter * 0.06;
        // The content size never drops below 1 mm, so later divisions and Rects stay positive.
        var content = new Rect(inset, inset, Math.Max(1, widthMm - inset * 2), Math.Max(1, heightMm - inset * 2));
        var oblong = IsOblong(widthMm, heightMm);

        // A picture and its words share the face. On an oblong the picture
        // takes the height and stands by itself, square; elsewhere it fills
        // the space above the words. A wordless picture fills the whole face,
        // because nothing else claims the space.
        var pictureArea = Rect.Empty;
        var wordsArea = Rect.Empty;
        if (!sign.HasPicture)
        {
            wordsArea = content;
        }
        else if (!sign.HasWords)
        {
            pictureArea = content;
        }
        else if (oblong)
        {
            // On an oblong the picture is capped at 45% of the width, so the words always keep the
            // rest after the gap.
            var side = Math.Min(content.Height, content.Width * 0.45);
            var top = content.Y + (content.Height - side) / 2;
            pictureArea = sign.SymbolOnRight
                ? new(content.Right - side, top, side, side)
                : new(content.X, top, side, side);
            var gap = shorter * 0.06;
            wordsArea = sign.SymbolOnRight
                ? new(content.X, content.Y, Math.Max(1, content.Width - side - gap), content.Height)
                : new(content.X + side + gap, content.Y, Math.Max(1, content.Width - side - gap), content.Height);
        }
        else
        {
            // In the column, the picture takes at most 55% of the height. The gap below it is
            // 0.036 of the shorter side.
            var side = Math.Min(content.Width, content.Height * 0.55);
            pictureArea = new(content.X + (content.Width - side) / 2, content.Y, side, side);
            wordsArea = new(content.X, content.Y + side + shorter * 0.06 * 0.6, content.Width,
                Math.Max(1, content.Height - side - shorter * 0.06 * 0.6));
        }

        // The picture area stays empty only when the sign has no picture. The words area stays
        // empty only for a wordless picture.
        if (!pictureArea.IsEmpty)
        {
            AddPicture(doc, sign, pictureArea, palette, wordless: !sign.HasWords);
        }

        if (!wordsArea.IsEmpty)
        {
            AddWords(doc, sign, wordsArea, palette, oblong);
        }

        ShowroomSanitiser.Sanitise(doc);
        return doc;
    }

    private static void AddPicture(ShowroomDocument doc, SignTemplate sign, Rect area, Palette palette, bool wordless)
    {
        var group = Guid.NewGuid().ToString();
        var parts = new List<ShowroomElement>();

        // A level arrow on a wide wordless area is drawn as the long variant,
        // one symbol spanning the face.
        if (wordless && sign.Symbol is "arrow" or "arrow-double" && IsLevel(sign.SymbolRotation)
            && area.Width / area.Height is >= 1.4)
        {
            // The long variant fills the whole area unsquared, since its path is drawn wide.
            parts.Add(Symbol(sign.Symbol + "-long", area, palette.Symbol, sign));
            Finish(doc, parts, group);
            return;
        }

        var side = Math.Min(area.Width, area.Height);
        var box = new Rect(area.X + (area.Width - side) / 2, area.Y + (area.Height - side) / 2, side, side);

        switch (sign.Style)
        {
            case SignStyle.Prohibition:
            case SignStyle.Limit:
                // The ellipse is inset by half the ring width on each side. This suits a stroke
                // centred on the outline, so the ring's outer edge meets the box.
                var ring = side * 0.11;
                parts.Add(new EllipseElement
                {
                    Name = "Ring", X = box.X + ring / 2, Y = box.Y + ring / 2,
                    Width = side - ring, Height = side - ring, Fill = null,
                    Stroke = palette.Ring, StrokeWidthMm = ring
                });
                parts.Add(Content(sign, Shrink(box, sign.Style == SignStyle.Limit ? 0.56 : 0.6), palette.Symbol));

                // A prohibition's slash is a bar across the ring, turned 45
                // degrees.
                if (sign.Style == SignStyle.Prohibition)
                {
                    // For a side of 100 the ring is 11, and the bar is 82.4 long and 9.9 thick,
                    // centred on the box before it is turned.
                    var rodLength = side - ring * 1.6;
                    var rodThickness = ring * 0.9;
                    parts.Add(new RectElement
                    {
                        Name = "Slash",
                        X = box.X + (side - rodLength) / 2, Y = box.Y + (side - rodThickness) / 2,
                        Width = rodLength, Height = rodThickness,
                        Fill = palette.Ring, Stroke = null, StrokeWidthMm = 0, RotationDeg = 45
                    });
                }

                break;

            case SignStyle.Warning:
                parts.Add(Shape("triangle", "Triangle", box, palette.Triangle));
                parts.Add(Shape("triangle-inner", "Triangle panel", box, palette.TriangleInner));
                var symbolSide = side * 0.4;
                // The symbol is 40% of the side and starts 43% down, so it sits in the wide lower
                // part of the triangle.
                var symbolBox = new Rect(box.X + (side - symbolSide) / 2, box.Y + side * 0.43, symbolSide, symbolSide);
                parts.Add(Content(sign, symbolBox, palette.Symbol));
                break;

            case SignStyle.Mandatory:
                parts.Add(new EllipseElement
                {
                    Name = "Disc", X = box.X, Y = box.Y, Width = side, Height = side,
                    Fill = palette.Panel, Stroke = null, StrokeWidthMm = 0
                });
                parts.Add(Content(sign, Shrink(box, 0.62), palette.Symbol));
                break;

            // An information pictogram always sits on a rounded panel; a
            // safe-condition one only where the palette gives a panel.
            case SignStyle.SafeCondition:
            case SignStyle.Information:
                // In colour, a safe-condition sign has no panel; in black and white it gets a
                // black one. Information always has its panel.
                if (sign.Style == SignStyle.Information || palette.Panel != null)
                {
                    parts.Add(new RectElement
                    {
                        Name = "Panel", X = box.X, Y = box.Y, Width = side, Height = side,
                        Fill = palette.Panel, Stroke = null, StrokeWidthMm = 0, CornerRadiusMm = side * 0.12
                    });
                    parts.Add(Content(sign, Shrink(box, 0.72), palette.Symbol));
                }
                else
                {
                    parts.Add(Content(sign, Shrink(box, sign.Style == SignStyle.SafeCondition ? 0.92 : 0.96), palette.Symbol));
                }
                break;

            default:
                parts.Add(Content(sign, Shrink(box, 0.96), palette.Symbol));
                break;
        }

        Finish(doc, parts, group);
    }

    /// <summary>0 or 180 degrees: a level arrow.</summary>
    private static bool IsLevel(double rotation) =>
        Math.Abs(((rotation % 180) + 180) % 180) < 0.01;

    private static void Finish(ShowroomDocument doc, List<ShowroomElement> parts, string group)
    {
        // A single part is left ungrouped; the group id only ties together a symbol and its frame.
        if (parts.Count > 1)
        {
            foreach (var part in parts)
            {
                part.GroupId = group;
            }
        }

        doc.Elements.AddRange(parts);
    }

    /// <summary>The square that holds a symbol of the given fraction.</summary>
    private static Rect Shrink(Rect square, double fraction)
    {
        // Only the width is read, so the caller must pass a square.
        var side = square.Width * fraction;
        return new Rect(
            square.X + (square.Width - side) / 2, square.Y + (square.Height - side) / 2, side, side);
    }

    private static ShowroomElement Content(SignTemplate sign, Rect box, string colour)
    {
        // Symbol text, where set, replaces the pictogram inside the frame.
        return sign.SymbolText != null
            ? FitText(sign.SymbolText, box, colour, "Symbol", bold: true)
            : Symbol(sign.Symbol, box, colour, sign);
    }

    private static PathElement Symbol(string key, Rect box, string colour, SignTemplate sign)
    {
        var element = Shape(key, "Symbol", box, colour);
        // Only the pictogram turns and mirrors; frames drawn through Shape stay upright.
        element.RotationDeg = sign.SymbolRotation;
        element.MirrorX = sign.SymbolMirror;

        return element;
    }

    private static PathElement Shape(string key, string name, Rect box, string colour)
    {
        var symbol = SignSymbols.Get(key);
        return new PathElement
        {
            Name = name, Data = symbol.Data, ViewWidth = symbol.ViewWidth, ViewHeight = symbol.ViewHeight,
            X = box.X, Y = box.Y, Width = box.Width, Height = box.Height, Fill = colour, Stroke = null, StrokeWidthMm = 0
        };
    }

    private static void AddWords(
        ShowroomDocument doc, SignTemplate sign, Rect area, Palette palette, bool oblong)
    {
        // An oblong keeps its line across; elsewhere a long single line of
        // several words breaks to a column.
        var lines = !oblong && sign.Lines.Length == 1 && sign.Lines[0].Length > 9 && sign.Lines[0].Contains(' ')
            ? sign.Lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)
            : sign.Lines;
        if (lines.Length > 0 && sign.Small.Length > 0)
        {
            // For example, an area 100 high with a share of 0.3 gives small wording 30 high, a gap
            // of 4 and main wording 66 high.
            var smallHeight = area.Height * Math.Clamp(sign.SmallShare, 0.15, 0.85);
            var gap = area.Height * 0.04;
            doc.Elements.Add(FitText(string.Join("\n", lines),
                new Rect(area.X, area.Y, area.Width, area.Height - smallHeight - gap), palette.Text, "Wording"));
            // The small wording is not bold; the main wording keeps FitText's bold default.
            doc.Elements.Add(FitText(string.Join("\n", sign.Small),
                new Rect(area.X, area.Bottom - smallHeight, area.Width, smallHeight), palette.Text, "Small wording", false));
            return;
        }

        if (lines.Length > 0)
        {
            doc.Elements.Add(FitText(string.Join("\n", lines), area, palette.Text, "Wording"));
        }
        else if (sign.Small.Length > 0)
        {
            doc.Elements.Add(FitText(string.Join("\n", sign.Small), area, palette.Text, "Small wording", false));
        }
    }

    /// <summary>
    /// Words sized to fit their box: measured unwrapped at 100pt, scaled so
    /// the block fits the box's width and height, then centred vertically.
    /// </summary>
    public static TextElement FitText(
        string text, Rect box, string colour, string name, bool bold = true)
    {
        var element = new TextElement
        {
            Name = name, Text = text, FontName = Font, Bold = bold, Alignment = "Center",
            Colour = colour, FontSizePt = 100, LineSpacing = 1,
            X = box.X, Width = Math.Max(1, box.Width)
        };
        // The block is measured unwrapped at 100pt, so the font size scales linearly with the
        // ratio below.
        var measured = ShowroomRenderer.MeasureUnwrapped(element);
        // Text that measures zero, such as an empty line, keeps the 100pt it was measured at.
        if (measured.Width > 0 && measured.Height > 0)
        {
            // A whisker under the ratio: the buffer then fits whatever grain
            // of the font engine the size is measured under.
            var ratio = Math.Min(box.Width * 0.97 / measured.Width, box.Height / measured.Height);
            // For example, a 200 × 50 box with 400 × 120 measured at 100pt gives ratios 0.485 and
            // 0.417. The smaller one wins, so the text is set at 41.25pt.
            element.FontSizePt = Math.Clamp(100 * ratio * 0.99, 1, 2000);
        }

        // AutoSizeText must run before the centring, because the vertical position uses the height
        // it leaves on the element. Max(0) keeps a block taller than its box from rising above the
        // box's top.
        ShowroomRenderer.AutoSizeText(element);
        element.Y = box.Y + Math.Max(0, (box.Height - element.Height) / 2);
        return element;
    }

    private sealed record Palette(string Background, string Border, string Text, string Ring, string Symbol, string? Panel, string Triangle, string TriangleInner);
}
