using BRIREREL.Models.Showroom;

namespace BRIREREL.Helpers;

/// <summary>
/// Non-destructive cropping of an image element.
///
/// The crop is four 0–1 fractions along the artwork's own (unrotated) axes. The visible
/// rectangle in local space (no rotation/flip) is the rect that makes up Width × Height;
/// its centre is what the element's rotation is measured about.
/// Everything visual goes through the single two-way mapping here so selection handles, the
/// crop handles and the renderer cannot drift apart.
/// </summary>
public static class ShowroomCrop
{
    /// <summary>Smallest visible width/height allowed while dragging, mm.</summary>
    public const double MinVisibleMm = 2;

    /// <summary>Size of the original artwork before cropping, mm.</summary>
    public static System.Windows.Size FullSize(ImageElement image)
    {
        // The kept fraction is floored at 0.01 so the division never hits zero. For example, Width
        // 50 with CropLeft 0.25 and CropRight 0.25 keeps 0.5, so the full width is 100.
        var keepX = System.Math.Max(0.01, 1 - image.CropLeft - image.CropRight);
        var keepY = System.Math.Max(0.01, 1 - image.CropTop - image.CropBottom);
        return new System.Windows.Size(image.Width / keepX, image.Height / keepY);
    }

    /// <summary>The part of the artwork that is kept, in local (unrotated) mm.</summary>
    public static System.Windows.Rect VisibleRect(ImageElement image)
    {
        var full = FullSize(image);
        // This point is the top-left of the kept rect, made of the cropped-off left and top
        // margins. With a full width of 100 and CropLeft 0.25, it starts at X 25.
        var topLeft = new System.Windows.Point(image.CropLeft * full.Width, image.CropTop * full.Height);
        return new System.Windows.Rect(topLeft.X, topLeft.Y, image.Width, image.Height);
    }

    /// <summary>A point on the artwork as originally laid out, in the design's world space.</summary>
    public static System.Windows.Point ImageToWorld(ImageElement image, System.Windows.Point imagePoint)
    {
        var visible = VisibleRect(image);
        // Offset from the visible rect's centre, then mapped into world space through the
        // element's centre + rotation.
        var local = new System.Windows.Vector(
            imagePoint.X - (visible.X + visible.Width / 2),
            imagePoint.Y - (visible.Y + visible.Height / 2));
        // The offset is mirrored before it is rotated. WorldToImage undoes the two steps in
        // reverse order.
        var flipped = Mirror(image, local);
        var centre = ShowroomGeometry.Centre(image);
        var world = new System.Windows.Point(centre.X + flipped.X, centre.Y + flipped.Y);
        return ShowroomGeometry.Rotate(world, centre, image.RotationDeg);
    }

    /// <summary>Inverse mapping, used to hit-test crop handles against the artwork.</summary>
    public static System.Windows.Point WorldToImage(ImageElement image, System.Windows.Point world)
    {
        var visible = VisibleRect(image);
        var centre = ShowroomGeometry.Centre(image);
        var unrotated = ShowroomGeometry.Rotate(world, centre, -image.RotationDeg);
        // Mirroring is its own inverse, so the same call undoes it.
        var flipped = Mirror(image, new System.Windows.Vector(unrotated.X - centre.X, unrotated.Y - centre.Y));
        return new System.Windows.Point(
            visible.X + visible.Width / 2 + flipped.X,
            visible.Y + visible.Height / 2 + flipped.Y);
    }

    /// <summary>
    /// Set the crop. The artwork stays fixed in world space while the crop changes, so it
    /// does not slide under the user's cursor while they drag — it only re-clips.
    /// </summary>
    public static void Apply(ImageElement image, double left, double top, double right, double bottom)
    {
        // Everything is read from the old crop before any field is written, because FullSize and
        // VisibleRect derive from the fields being changed.
        var full = FullSize(image);
        // Only a zero or negative element size reaches this return, and the crop is then left
        // unchanged.
        if (full.Width <= 0 || full.Height <= 0) return;

        var visible = VisibleRect(image);
        var centre = ShowroomGeometry.Centre(image);

        // Opposite edges can't cross.
        var minKeepX = System.Math.Min(MinVisibleMm, full.Width) / full.Width;
        var minKeepY = System.Math.Min(MinVisibleMm, full.Height) / full.Height;
        // minKeep is the 2 mm floor as a fraction of the full size, or the whole size when that is
        // under 2 mm. A 100 mm width gives 0.02.
        left = System.Math.Clamp(left, 0, 1 - minKeepX);
        top = System.Math.Clamp(top, 0, 1 - minKeepY);
        right = System.Math.Clamp(right, 0, 1 - minKeepX);
        bottom = System.Math.Clamp(bottom, 0, 1 - minKeepY);
        // When opposite edges together leave too little, right or bottom gives way and left or top
        // is kept. The result cannot go negative, since left is at most 1 − minKeepX.
        if (1 - left - right < minKeepX) right = 1 - minKeepX - left;
        if (1 - top - bottom < minKeepY) bottom = 1 - minKeepY - top;

        var width = (1 - left - right) * full.Width;
        var height = (1 - top - bottom) * full.Height;

        // The old visible centre, expressed in local (full-image) space, then mapped into the
        // new rect's centre — that offset is what keeps it under the cursor.
        var oldCentre = new System.Windows.Vector(visible.X + visible.Width / 2, visible.Y + visible.Height / 2);
        var newCentre = new System.Windows.Vector(left * full.Width + width / 2, top * full.Height + height / 2);
        // The shift is mirrored and rotated about the old centre, so the full artwork keeps its
        // world position. Unrotated example: full width 100 mm at X 0, CropLeft 0.2 gives width 80
        // and moves the centre 10 mm, so X becomes 20 and the artwork stays put.
        var deltaLocal = Mirror(image, newCentre - oldCentre);
        var worldCentre = ShowroomGeometry.Rotate(
            new System.Windows.Point(centre.X + deltaLocal.X, centre.Y + deltaLocal.Y),
            centre, image.RotationDeg);

        image.CropLeft = left;
        image.CropTop = top;
        image.CropRight = right;
        image.CropBottom = bottom;

        image.Width = width;
        image.Height = height;
        image.X = worldCentre.X - width / 2;
        image.Y = worldCentre.Y - height / 2;
    }

    /// <summary>Restore the original, uncropped artwork in place.</summary>
    public static void Reset(ImageElement image) => Apply(image, 0, 0, 0, 0);

    /// <summary>The renderer's Flip transform, isolated for inversion.</summary>
    private static System.Windows.Vector Mirror(ImageElement image, System.Windows.Vector v)
        => new(image.MirrorX ? -v.X : v.X, image.MirrorY ? -v.Y : v.Y);
}
