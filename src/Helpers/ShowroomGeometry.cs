using System.Windows;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Helpers;

/// <summary>
/// Rotation-aware geometry for showroom elements. Each element stores an axis-aligned box
/// plus a rotation; these helpers work in world coordinates by rotating about the box centre.
/// </summary>
public static class ShowroomGeometry
{
    /// <summary>Rotate <paramref name="p"/> about <paramref name="centre"/> by degrees (clockwise on screen).</summary>
    public static System.Windows.Point Rotate(System.Windows.Point p, System.Windows.Point centre, double degrees)
    {
        // Near-zero angles return p untouched, so unrotated elements pick up no rounding error.
        if (Math.Abs(degrees) < 1e-9) return p;
        var rad = degrees * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var dx = p.X - centre.X;
        var dy = p.Y - centre.Y;
        // With Y pointing down, positive degrees turn clockwise: (1, 0) rotated 90° about the
        // origin lands on (0, 1).
        return new System.Windows.Point(
            centre.X + dx * cos - dy * sin,
            centre.Y + dx * sin + dy * cos);
    }

    /// <summary>
    /// Negative sizes count as zero, both here and in Centre.
    /// </summary>
    public static Rect Box(ShowroomElement e) => new(e.X, e.Y, Math.Max(0, e.Width), Math.Max(0, e.Height));

    public static System.Windows.Point Centre(ShowroomElement e)
        => new(e.X + Math.Max(0, e.Width) / 2.0, e.Y + Math.Max(0, e.Height) / 2.0);

    /// <summary>The element's four corners in world space (TL, TR, BR, BL).</summary>
    public static System.Windows.Point[] Corners(ShowroomElement e)
    {
        var b = Box(e);
        var c = Centre(e);
        return
        [
            Rotate(b.TopLeft, c, e.RotationDeg),
            Rotate(b.TopRight, c, e.RotationDeg),
            Rotate(b.BottomRight, c, e.RotationDeg),
            Rotate(b.BottomLeft, c, e.RotationDeg),
        ];
    }

    /// <summary>Axis-aligned bounding box of a possibly rotated element, in world space.</summary>
    public static Rect WorldBounds(ShowroomElement e)
    {
        var corners = Corners(e);
        var minX = corners.Min(p => p.X);
        var maxX = corners.Max(p => p.X);
        var minY = corners.Min(p => p.Y);
        var maxY = corners.Max(p => p.Y);
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    public static Rect Union(IEnumerable<Rect> rects)
    {
        var result = Rect.Empty;
        foreach (var r in rects) result.Union(r);
        return result;
    }

    /// <summary>Hit-test an element by its unrotated box, with a tolerance in mm.</summary>
    public static bool HitTest(ShowroomElement e, System.Windows.Point world, double toleranceMm)
    {
        // The point is turned back into the element's unrotated frame, so every case below tests
        // against the plain box.
        var local = Rotate(world, Centre(e), -e.RotationDeg);
        // The renderer mirrors about the centre inside the rotated frame, so the point is mirrored
        // back the same way: a mirrored line or arrow is hit where it is drawn.
        if (e.MirrorX) local.X = 2 * Centre(e).X - local.X;
        if (e.MirrorY) local.Y = 2 * Centre(e).Y - local.Y;
        var box = Box(e);

        switch (e)
        {
            case LineElement line:
                // A flipped line runs from bottom-left to top-right, the other diagonal. The
                // tolerance is at least half the stroke, so anywhere on a thick line counts as a
                // hit.
                var start = line.FlipVertical ? box.BottomLeft : box.TopLeft;
                var end = line.FlipVertical ? box.TopRight : box.BottomRight;
                return DistanceToSegment(local, start, end)
                       <= Math.Max(toleranceMm, line.StrokeWidthMm / 2.0);
            case PolygonElement polygon:
                // Hit-test the exact polygon shape: its filled area, or its outline widened by
                // the tolerance, so unfilled polygons are selectable by their visible outline.
                var polygonGeometry = ShowroomRenderer.PolygonGeometry(polygon, box);
                // The pen widens the outline by the tolerance on each side. Its brush plays no
                // part in the test.
                var polygonPen = new System.Windows.Media.Pen(
                    System.Windows.Media.Brushes.Black,
                    Math.Max(polygon.StrokeWidthMm, 0) + toleranceMm * 2);
                return polygonGeometry.FillContains(local)
                       || polygonGeometry.StrokeContains(polygonPen, local);
            case EllipseElement:
            case ImageElement { Mask: "Ellipse" }:
                // Radii grow by the tolerance, and a point is inside when its normalised distance
                // is at most 1. The zero check avoids dividing by zero for a point-sized ellipse.
                var rx = box.Width / 2.0 + toleranceMm;
                var ry = box.Height / 2.0 + toleranceMm;
                if (rx <= 0 || ry <= 0) return false;
                var dx = (local.X - (box.X + box.Width / 2.0)) / rx;
                var dy = (local.Y - (box.Y + box.Height / 2.0)) / ry;
                return dx * dx + dy * dy <= 1.0;
            default:
                box.Inflate(toleranceMm, toleranceMm);
                return box.Contains(local);
        }
    }

    public static double DistanceToSegment(System.Windows.Point p, System.Windows.Point a, System.Windows.Point b)
    {
        var ab = b - a;
        var lengthSq = ab.LengthSquared;
        // A zero-length segment is measured as a single point.
        if (lengthSq < 1e-12) return (p - a).Length;

        // Vector * Vector is the dot product. Clamping t keeps the nearest point on the segment
        // rather than on its extension.
        var t = Math.Clamp((p - a) * ab / lengthSq, 0, 1);
        var projection = a + ab * t;
        return (p - projection).Length;
    }

    /// <summary>
    /// Re-fit an element by dragging one of its 8 handles. hx/hy are -1/0/1 in the element's
    /// own (rotated) frame: e.g. (1,0) is the right-middle handle. The opposite handle stays
    /// fixed in world space while the dragged one follows the mouse.
    /// </summary>
    public static Rect ResizeFromHandle(
        Rect original, double rotationDeg,
        int hx, int hy, System.Windows.Point mouse,
        bool keepAspect, double minSize)
    {
        var centre = new System.Windows.Point(original.X + original.Width / 2.0, original.Y + original.Height / 2.0);
        // The opposite handle is fixed in world space, and the mouse is then read in the element's
        // own frame relative to it.
        var opposite = Rotate(new System.Windows.Point(centre.X - hx * original.Width / 2.0,
                                                     centre.Y - hy * original.Height / 2.0),
                              centre, rotationDeg);

        var localMouse = Rotate(mouse, opposite, -rotationDeg) - opposite;

        // hx·localMouse.X is the size along the dragged direction. Dragging past the opposite
        // handle goes negative and is held at minSize, so the box never flips. Example: an
        // unrotated 100 × 50 box at 0,0, dragged by the right handle to (130, 25), gives width 130
        // with X staying at 0.
        var newW = hx != 0 ? Math.Max(minSize, hx * localMouse.X) : original.Width;
        var newH = hy != 0 ? Math.Max(minSize, hy * localMouse.Y) : original.Height;

        // Aspect is kept only for corner handles, using the larger of the two scales. A 100 × 50
        // box dragged to 120 × 80 scales by 1.6 to 160 × 80.
        if (keepAspect && hx != 0 && hy != 0 && original.Width > 0 && original.Height > 0)
        {
            var scale = Math.Max(newW / original.Width, newH / original.Height);
            newW = original.Width * scale;
            newH = original.Height * scale;
        }

        var rad = rotationDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var ox = hx * newW / 2.0;
        var oy = hy * newH / 2.0;
        // The new centre is the fixed opposite handle plus half the new size along the handle
        // direction, rotated into world space.
        var newCentre = new System.Windows.Point(
            opposite.X + ox * cos - oy * sin,
            opposite.Y + ox * sin + oy * cos);

        return new Rect(newCentre.X - newW / 2.0, newCentre.Y - newH / 2.0, newW, newH);
    }

    /// <summary>
    /// Atan2 gives 0° pointing right. Adding 90 makes straight up 0°, with angles increasing
    /// clockwise.
    /// </summary>
    public static double AngleFromCentre(System.Windows.Point centre, System.Windows.Point mouse)
        => NormaliseAngle(Math.Atan2(mouse.Y - centre.Y, mouse.X - centre.X) * 180.0 / Math.PI + 90.0);

    /// <summary>
    /// Example: 47° with a 15° step snaps to 45°, and 355° snaps to 360°, which normalises to 0°.
    /// </summary>
    public static double SnapAngle(double degrees, double step) => NormaliseAngle(Math.Round(degrees / step) * step);

    public static double NormaliseAngle(double degrees)
    {
        // C# % keeps the sign of the dividend, so −30 becomes 330. Results fall in [0, 360).
        degrees %= 360.0;
        return degrees < 0 ? degrees + 360.0 : degrees;
    }
}
