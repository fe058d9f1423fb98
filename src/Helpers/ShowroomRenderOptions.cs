using System.Windows;
using System.Windows.Controls;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Helpers;

/// <summary>Optional inputs to <see cref="ShowroomRenderer.Render"/>.</summary>
public sealed class ShowroomRenderOptions
{
    /// <summary>Supplies the pictures a page refers to.</summary>
    public ShowroomRenderer.ImageResolver? Images { get; init; }

    /// <summary>
    /// The number of device pixels in each millimetre. When a design is being printed it is
    /// drawn at the printer's resolution.
    /// </summary>
    public double DevicePixelsPerMm { get; init; }

    /// <summary>Elements to leave out of this drawing, such as the text under the canvas's inline editor. Null draws everything.</summary>
    public Func<ShowroomElement, bool>? Skip { get; init; }
}
