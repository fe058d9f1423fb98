/*
 * Repairs a loaded showroom design in place and reports whether anything was altered. The document
 * pass fills missing identity, name and background strings, clamps the page size, drops null
 * elements and bad guides, then hands each element to the element pass. The element pass fixes the
 * geometry shared by all elements and switches on the element's type for its own fields, calling
 * the gradient pass for shape and text fills. Every numeric field goes through Fix, which sets the
 * shared changed flag by reference, so a single true result covers all levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIREREL.Models.Showroom
{
    /// <summary>
    /// Clamps every number in a loaded design and fills in missing strings:
    /// document size, element geometry, colours, gradients and guides.
    ///
    /// A design file is user-writable, so its values are not trusted: a NaN or
    /// absurd width would otherwise reach the transform maths, the canvas and
    /// the print page. Out-of-range values are clamped, non-finite ones are
    /// replaced with a default.
    /// </summary>
    public static class ShowroomSanitiser
    {
        /// <summary>Longest path string the canvas will try to build a
        /// Geometry from; anything past it is treated as corrupt.</summary>
        public const int MaxPathData = 20000;

        /// <summary>
        /// The doc must not be null, since its fields are read without a check; the true or false
        /// result tells the caller whether the design differs from what was loaded.
        /// </summary>
        public static bool Sanitise(ShowroomDocument doc)
        {
            bool changed = false;

            if (string.IsNullOrWhiteSpace(doc.Guid))
            {
                doc.Guid = Guid.NewGuid().ToString();
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(doc.Name))
            {
                doc.Name = "Untitled design";
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(doc.BackgroundColour))
            {
                doc.BackgroundColour = "#FFFFFF";
                changed = true;
            }

            // Page size: a NaN width becomes 520 mm, a width of 3 becomes 10 and one of 9000
            // becomes 5000.
            doc.WidthMm = Fix(doc.WidthMm, 520, 10, 5000, ref changed);
            doc.HeightMm = Fix(doc.HeightMm, 111, 10, 5000, ref changed);

            if (doc.Elements == null)
            {
                doc.Elements = new List<ShowroomElement>();
                changed = true;
            }

            // Nulls are removed before the loop below, because the element pass reads el.Id
            // without a null check.
            if (doc.Elements.RemoveAll(el => el == null) > 0)
                changed = true;

            // The |= keeps an earlier true even when this element needed no repair.
            foreach (var el in doc.Elements)
                changed |= Sanitise(el);

            // Alignment guides: a missing list is created, and guides that are
            // null, non-finite or far outside the design are removed.
            if (doc.Guides == null)
            {
                doc.Guides = new List<ShowroomGuide>();
                changed = true;
            }
            // Guides are removed rather than clamped, so one at 12000 mm disappears while one at
            // 9000 mm stays.
            if (doc.Guides.RemoveAll(g => g == null
                || !double.IsFinite(g.Mm) || Math.Abs(g.Mm) > 10000) > 0)
                changed = true;

            return changed;
        }

        /// <summary>Per-type hooks. Public so single elements can be
        /// sanitised on their own.</summary>
        public static bool Sanitise(ShowroomElement el)
        {
            // Used by the document pass and on its own; the element must not be null.
            bool changed = false;

            if (string.IsNullOrEmpty(el.Id)) { el.Id = Guid.NewGuid().ToString(); changed = true; }
            if (el.Name == null) { el.Name = ""; changed = true; }

            el.X = Fix(el.X, 0, -10000, 10000, ref changed);
            el.Y = Fix(el.Y, 0, -10000, 10000, ref changed);
            el.Width = Fix(el.Width, 10, 0, 5000, ref changed);
            el.Height = Fix(el.Height, 10, 0, 5000, ref changed);
            // Rotation is clamped, not wrapped: 450 degrees becomes 360, not 90.
            el.RotationDeg = Fix(el.RotationDeg, 0, -360, 360, ref changed);
            // Opacity is a fraction, so 1.5 becomes 1 and -0.2 becomes 0.
            el.Opacity = Fix(el.Opacity, 1, 0, 1, ref changed);
            el.ShadowOffsetXMm = Fix(el.ShadowOffsetXMm, 1.5, -200, 200, ref changed);
            el.ShadowOffsetYMm = Fix(el.ShadowOffsetYMm, 1.5, -200, 200, ref changed);
            el.ShadowBlurMm = Fix(el.ShadowBlurMm, 0, 0, 50, ref changed);

            // An element of a type not matched below keeps only the common fixes made above.
            switch (el)
            {
                case ShapeElement shape:
                    shape.StrokeWidthMm = Fix(shape.StrokeWidthMm, 0.5, 0, 1000, ref changed);
                    changed |= Sanitise(shape.FillGradient);

                    // The rect, path and polygon checks sit inside the shape case, so they run
                    // only for elements that also match ShapeElement.
                    if (shape is RectElement rect)
                        rect.CornerRadiusMm = Fix(rect.CornerRadiusMm, 0, 0, 5000, ref changed);

                    if (shape is PathElement path)
                    {
                        if (path.Data == null || path.Data.Length > MaxPathData)
                        {
                            // A missing or oversized geometry string is cleared
                            // rather than handed to the geometry parser.
                            path.Data = "";
                            changed = true;
                        }
                        // The view box has a lower bound of 0.01 instead of 0, so a zero or
                        // negative view size never reaches the canvas.
                        path.ViewWidth = Fix(path.ViewWidth, 100, 0.01, 100000, ref changed);
                        path.ViewHeight = Fix(path.ViewHeight, 100, 0.01, 100000, ref changed);
                    }

                    if (shape is PolygonElement polygon)
                    {
                        if (string.IsNullOrEmpty(polygon.Kind))
                        {
                            polygon.Kind = "Polygon";
                            changed = true;
                        }
                        // Sides is an int, so it is clamped directly rather than through Fix: 2
                        // becomes 3 and 100 becomes 24.
                        var sides = Math.Clamp(polygon.Sides, 3, 24);
                        if (sides != polygon.Sides)
                        {
                            polygon.Sides = sides;
                            changed = true;
                        }
                        polygon.InnerRatio = Fix(polygon.InnerRatio, 0.45, 0.1, 0.95, ref changed);
                    }
                    break;

                case TextElement text:
                    if (text.Text == null) { text.Text = ""; changed = true; }
                    if (string.IsNullOrWhiteSpace(text.FontName)) { text.FontName = "Arial"; changed = true; }
                    if (string.IsNullOrEmpty(text.Alignment)) { text.Alignment = "Left"; changed = true; }
                    if (string.IsNullOrWhiteSpace(text.Colour)) { text.Colour = "#000000"; changed = true; }
                    text.FontSizePt = Fix(text.FontSizePt, 48, 1, 2000, ref changed);
                    text.LineSpacing = Fix(text.LineSpacing, 1, 0.5, 5, ref changed);
                    text.OutlineWidthMm = Fix(text.OutlineWidthMm, 0, 0, 50, ref changed);
                    text.ArcDegrees = Fix(text.ArcDegrees, 0, -360, 360, ref changed);
                    // A text fill gradient gets the same repair as a shape's; a null gradient is
                    // left null.
                    changed |= Sanitise(text.FillGradient);
                    break;

                case QrElement qr:
                    if (qr.Text == null) { qr.Text = ""; changed = true; }
                    if (string.IsNullOrWhiteSpace(qr.DarkColour)) { qr.DarkColour = "#000000"; changed = true; }
                    if (string.IsNullOrEmpty(qr.ErrorCorrection)) { qr.ErrorCorrection = "M"; changed = true; }
                    break;

                case ImageElement image:
                    if (image.ImageHash == null) { image.ImageHash = ""; changed = true; }
                    if (string.IsNullOrEmpty(image.Mask)) { image.Mask = "None"; changed = true; }

                    // Crop fractions stay within [0, 0.95], and the two crops of
                    // one axis must not together remove the whole image.
                    image.CropLeft = Fix(image.CropLeft, 0, 0, 0.95, ref changed);
                    image.CropTop = Fix(image.CropTop, 0, 0, 0.95, ref changed);
                    image.CropRight = Fix(image.CropRight, 0, 0, 0.95, ref changed);
                    image.CropBottom = Fix(image.CropBottom, 0, 0, 0.95, ref changed);
                    // With both crops at the 0.95 limit, for example, the sum is 1.9, so both
                    // sides of that axis reset to 0 instead of being trimmed.
                    if (image.CropLeft + image.CropRight > 0.99) { image.CropLeft = image.CropRight = 0; changed = true; }
                    if (image.CropTop + image.CropBottom > 0.99) { image.CropTop = image.CropBottom = 0; changed = true; }

                    image.Brightness = Fix(image.Brightness, 0, -100, 100, ref changed);
                    image.Contrast = Fix(image.Contrast, 0, -100, 100, ref changed);
                    image.Saturation = Fix(image.Saturation, 0, -100, 100, ref changed);
                    image.TintAmount = Fix(image.TintAmount, 0, 0, 100, ref changed);
                    image.MaskRadiusMm = Fix(image.MaskRadiusMm, 0, 0, 5000, ref changed);
                    break;
            }

            return changed;
        }

        /// <summary>
        /// A null gradient means no gradient, so it counts as valid and reports no change.
        /// </summary>
        private static bool Sanitise(ShowroomGradient gradient)
        {
            if (gradient == null) return false;

            var changed = false;

            // The match is case-sensitive, so "linear" or "radial" in lower case is also reset to
            // "Linear".
            if (gradient.Kind is not ("Linear" or "Radial"))
            {
                gradient.Kind = "Linear";
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(gradient.Colour2))
            {
                gradient.Colour2 = "#000000";
                changed = true;
            }

            // An angle of 720 becomes 360 and a NaN angle becomes 90.
            gradient.AngleDeg = Fix(gradient.AngleDeg, 90, -360, 360, ref changed);
            return changed;
        }

        /// <summary>
        /// Shared clamp for every numeric field; the fallback is used only for NaN or infinity and
        /// is returned as it is, without clamping.
        /// </summary>
        private static double Fix(double value, double fallback, double min, double max, ref bool changed)
        {
            // Infinity is not clamped to max: Fix(+∞, 10, 0, 5000) returns the fallback 10, not
            // 5000.
            var clamped = double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
            // When the value was NaN the result is the finite fallback, so the comparison fails
            // and the change is recorded; an in-range value compares equal and leaves the flag
            // untouched.
            if (!clamped.Equals(value)) changed = true;
            return clamped;
        }
    }
}
