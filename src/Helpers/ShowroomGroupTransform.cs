using System.Windows;
using BRIREREL.Models.Showroom;
using BRIREREL.Services;

namespace BRIREREL.Helpers;

/// <summary>
/// Geometry for dragging a multi-selection as one block. Operates on the
/// frozen <c>ElementSnapshot</c>s taken when the drag starts: logical box,
/// visual centre, mm stroke, mm corner radius and font size.
/// </summary>
public static class ShowroomGroupTransform
{
    /// <summary>The smallest uniform scale of a group, so the block can never be dragged to nothing.</summary>
    public const double MinScale = 0.05;

    public static void ScaleAbout(ShowroomElement element, ElementSnapshot start, Point anchor, double scale)
    {
        // Clamped here as well, so a caller passing a raw ratio can never flip or collapse an
        // element.
        scale = Math.Max(MinScale, scale);
        // The centre moves along its ray from the anchor: anchor (0,0), centre (10,20) and scale 2
        // give (20,40).
        var scaledCentre = new Point(
            anchor.X + (start.Centre.X - anchor.X) * scale,
            anchor.Y + (start.Centre.Y - anchor.Y) * scale);
        element.Width = start.Box.Width * scale;
        element.Height = start.Box.Height * scale;

        if (element is TextElement text)
        {
            text.FontSizePt = Math.Max(1, start.FontPt * scale);
            ShowroomRenderer.AutoSizeText(text);
        }

        if (element is ShapeElement shape)
        {
            shape.StrokeWidthMm = start.StrokeMm * scale;
        }

        if (element is RectElement rect)
        {
            rect.CornerRadiusMm = start.CornerMm * scale;
        }

        // Placed last, from Width and Height as read after text auto-sizing, so the element stays
        // centred on the scaled centre.
        element.X = scaledCentre.X - element.Width / 2;
        element.Y = scaledCentre.Y - element.Height / 2;
    }

    public static void RotateAbout(ShowroomElement element, ElementSnapshot start, Point pivot, double degrees)
    {
        // Every input comes from the snapshot, so repeated drag events never compound the rotation
        // or drift.
        var centre = ShowroomGeometry.Rotate(start.Centre, pivot, degrees);
        element.X = centre.X - start.Box.Width / 2;
        element.Y = centre.Y - start.Box.Height / 2;
        element.RotationDeg = ShowroomGeometry.NormaliseAngle(start.Rotation + degrees);
    }

    /// <summary>
    /// The scale a corner or edge handle sets: the growth of the moved edge
    /// about the opposite one, taking the larger axis so the handle stays
    /// under the cursor. A zero-size axis, or one the handle does not move, gives way to the
    /// other; with neither the scale stays 1.
    /// </summary>
    public static double ScaleFromCorner(Rect bounds, int handleX, int handleY, Point mouse)
    {
        var anchor = AnchorFor(bounds, handleX, handleY);
        // The handle sign makes outward drags positive: width 100, anchor at 0 and the right
        // handle dragged to 150 give 1.5.
        var scaleX = bounds.Width > 0 && handleX != 0 ? (mouse.X - anchor.X) * handleX / bounds.Width : double.NegativeInfinity;
        var scaleY = bounds.Height > 0 && handleY != 0 ? (mouse.Y - anchor.Y) * handleY / bounds.Height : double.NegativeInfinity;
        var scale = Math.Max(scaleX, scaleY);
        return double.IsNegativeInfinity(scale) ? 1 : Math.Max(MinScale, scale);
    }

    /// <summary>The fixed point a scale drag leaves untouched: the corner or edge opposite the handle.</summary>
    public static Point AnchorFor(Rect bounds, int handleX, int handleY) =>
        new(handleX > 0 ? bounds.Left : bounds.Right, handleY > 0 ? bounds.Top : bounds.Bottom);
}
