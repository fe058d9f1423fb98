using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BRIREREL.Controls;

/// <summary>
/// The desktop implementation of <see cref="IShowroomClipboard"/> over the WPF clipboard. Every call can
/// fail with an <see cref="ExternalException"/> while another application holds the clipboard open, which
/// is swallowed: a lost copy is a small inconvenience, a crashed canvas is not.
/// </summary>
public sealed class WindowsShowroomClipboard : IShowroomClipboard
{
    /// <summary>
    /// A format name of the program's own, so only elements copied from this program are read back
    /// as elements.
    /// </summary>
    private const string ElementsFormat = "BRIREREL.ShowroomElements";

    public void SetElements(string json)
    {
        try
        {
            var data = new DataObject();
            data.SetData(ElementsFormat, json);
            // With copy set to true, the data stays on the clipboard after the program exits.
            Clipboard.SetDataObject(data, copy: true);
        }
        catch (ExternalException) { }
    }

    public string? GetElements()
    {
        // The format is checked before reading; data under it that is not a string comes back as
        // null.
        try { return Clipboard.ContainsData(ElementsFormat) ? Clipboard.GetData(ElementsFormat) as string : null; }
        catch (ExternalException) { return null; }
    }

    public IReadOnlyList<string> GetFilePaths()
    {
        // An empty list rather than null on every path, so callers can enumerate the result
        // without a check.
        try { return Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToList() : new List<string>(); }
        catch (ExternalException) { return new List<string>(); }
    }

    public BitmapSource? GetImage()
    {
        try { return Clipboard.ContainsImage() ? Clipboard.GetImage() : null; }
        catch (ExternalException) { return null; }
    }
}

/// <summary>
/// Bubbles a request to turn images into <see cref="ImageElement"/>s up from the canvas - through
/// <see cref="ShowroomCanvas"/> to the hosting <see cref="ShowroomDesignerControl"/>, which owns copying and
/// base64 encoding. <paramref name="Paths"/> and <paramref name="Bitmap"/> are alternatives (files, or an
/// in-memory image from paste); <paramref name="CentreMm"/> places the first on the board, shifting the rest
/// on a grid, or null to centre everything where it was added.
/// </summary>
public sealed class ImagesRequestedEventArgs : EventArgs
{
    public IReadOnlyList<string> Paths { get; }
    public BitmapSource? Bitmap { get; }
    public Point? CentreMm { get; }

    public ImagesRequestedEventArgs(IReadOnlyList<string> paths, BitmapSource? bitmap, Point? centreMm)
        => (Paths, Bitmap, CentreMm) = (paths, bitmap, centreMm);
}
