using BRIREREL.Helpers;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Services;

/// <summary>
/// Cheap value record of an element's spatial state: capture before an operation, compare
/// after undo/redo. Equality is value equality over the record fields, so comparing two
/// snapshots needs no reflection.
/// </summary>
public sealed record ElementSnapshot(System.Windows.Rect Box, double Rotation, double FontPt, double StrokeMm, double CornerMm)
{
    /// <summary>
    /// Fields that do not apply to the element's type are stored as 0. Box comes from
    /// ShowroomGeometry.Box, so negative sizes are already zero. Doubles are compared exactly, so
    /// any tiny change counts as different.
    /// </summary>
    public static ElementSnapshot Of(ShowroomElement element) => new(
        ShowroomGeometry.Box(element),
        element.RotationDeg,
        (element as TextElement)?.FontSizePt ?? 0,
        (element as ShapeElement)?.StrokeWidthMm ?? 0,
        (element as RectElement)?.CornerRadiusMm ?? 0);

    /// <summary>Centre of the captured box.</summary>
    public System.Windows.Point Centre => new(
        Box.X + Box.Width / 2,
        Box.Y + Box.Height / 2);
}
