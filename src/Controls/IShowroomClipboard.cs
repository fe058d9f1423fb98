using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace BRIREREL.Controls;

/// <summary>
/// What the canvas's copy, cut and paste need from a clipboard. The program uses
/// <see cref="WindowsShowroomClipboard"/>; the interface keeps the canvas off the system clipboard.
/// </summary>
public interface IShowroomClipboard
{
    /// <summary>Puts element JSON on the clipboard under the program's own format.</summary>
    void SetElements(string json);

    /// <summary>Element JSON copied from this program, or null when there is none.</summary>
    string? GetElements();

    /// <summary>Files copied in Explorer; empty, never null, when there are none.</summary>
    IReadOnlyList<string> GetFilePaths();

    /// <summary>A copied picture, or null.</summary>
    BitmapSource? GetImage();
}
