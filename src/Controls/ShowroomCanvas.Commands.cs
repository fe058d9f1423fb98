using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BRIREREL.Helpers;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Controls;

/// <summary>
/// The canvas's commands on the selection, adding, guides, crop mode and the clipboard. Every command
/// that changes the design ends in one <see cref="Commit"/>, so it is one step of undo.
/// </summary>
public sealed partial class ShowroomCanvas
{
    /// <summary>How far a duplicate or a paste lands from its original, so it can be seen, mm.</summary>
    private const double CopyOffsetMm = 5;

    private static readonly Pen GuidePen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0, 170, 220)), 1));
    private static readonly Pen CropPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(37, 99, 235)), 1.5));
    private static readonly Pen CropGhostPen = Frozen(new Pen(CropPen.Brush, 1) { DashStyle = DashStyles.Dash });
    private static readonly Brush CropGhostFill = Frozen(new SolidColorBrush(Color.FromArgb(40, 37, 99, 235)));

    private readonly IShowroomClipboard _clipboard = new WindowsShowroomClipboard();

    /// <summary>For a clipboard other than the system's.</summary>
    internal ShowroomCanvas(IShowroomClipboard clipboard) : this() => _clipboard = clipboard;

    /// <summary>True while this part holds the mouse for a guide or crop-handle drag.</summary>
    private bool _guideOrCropDragging;

    private bool _guidesVisible = true;
    private ShowroomGuide? _dragGuide;
    private double _dragGuideFromMm;

    /// <summary>The picture in crop mode, or null when not cropping.</summary>
    private ImageElement? _cropImage;
    private int _cropHandleX, _cropHandleY;
    private (double, double, double, double) _cropBefore;

    public event EventHandler? CropModeChanged;
    public event EventHandler<ImagesRequestedEventArgs>? ImagesRequested;
    public event EventHandler<string>? LimitReached;

    // ----- state the menus read ------------------------------------------------------

    /// <summary>Exactly one picture selected that can be changed.</summary>
    public bool CanCrop => _selection.Count == 1 && _selection[0] is ImageElement { Locked: false, Visible: true };

    public bool IsCropping => _cropImage != null;

    /// <summary>Two or more selected, unless they already are exactly one group.</summary>
    public bool CanGroup => _selection.Count >= 2
        && !(_selection[0].GroupId != null && _selection.All(e => e.GroupId == _selection[0].GroupId));

    public bool CanUngroup => _selection.Any(e => e.GroupId != null);

    /// <summary>All of a non-empty selection is locked; a mixed selection reads as unlocked, so the toggle locks it.</summary>
    public bool SelectionIsLocked => _selection.Count > 0 && _selection.All(e => e.Locked);

    // ----- guides --------------------------------------------------------------------

    /// <summary>View state, not saved. Hidden guides are neither drawn, hit nor snapped to.</summary>
    public bool GuidesVisible
    {
        get => _guidesVisible;
        set
        {
            _guidesVisible = value;
            if (!value) ContextGuide = null;
            InvalidateVisual();
        }
    }

    /// <summary>Locked guides cannot be dragged; the Remove and Clear menu items still work.</summary>
    public bool GuidesLocked { get; set; }

    public int GuideCount => Document?.Guides.Count ?? 0;

    /// <summary>The guide under the pointer at the last right-button press, for the guide menu.</summary>
    public ShowroomGuide? ContextGuide { get; private set; }

    /// <summary>Guides are part of the design and of undo, so adding one commits. A vertical guide is a line at x = mm.</summary>
    public void AddGuide(bool vertical, double mm)
    {
        if (Document == null) return;
        Document.Guides.Add(new ShowroomGuide { Vertical = vertical, Mm = mm });
        GuidesVisible = true;
        Commit();
    }

    public void RemoveGuide(ShowroomGuide guide)
    {
        if (Document?.Guides.Remove(guide) == true) Commit();
    }

    public void ClearGuides()
    {
        if (GuideCount == 0) return;
        Document!.Guides.Clear();
        Commit();
    }

    /// <summary>The topmost visible guide within a few pixels of the point.</summary>
    private ShowroomGuide? GuideAt(Point mm)
    {
        if (!GuidesVisible || Document == null) return null;
        double tolerance = PixelsToMm(4);
        return Document.Guides.LastOrDefault(g => Math.Abs((g.Vertical ? mm.X : mm.Y) - g.Mm) <= tolerance);
    }

    private void UpdateContextGuide(Point mm) => ContextGuide = GuideAt(mm);

    /// <summary>Guides run across the whole canvas, past the sign's edges, in canvas units.</summary>
    private void RenderGuides(DrawingContext dc)
    {
        if (!GuidesVisible || Document == null) return;
        foreach (var guide in Document.Guides)
        {
            var at = PlateToCanvas(new Point(guide.Mm, guide.Mm));
            if (guide.Vertical) dc.DrawLine(GuidePen, new Point(at.X, 0), new Point(at.X, ActualHeight));
            else dc.DrawLine(GuidePen, new Point(0, at.Y), new Point(ActualWidth, at.Y));
        }
    }

    // ----- crop mode -----------------------------------------------------------------

    public void BeginCrop()
    {
        if (IsCropping || !CanCrop) return;
        _cropImage = (ImageElement)_selection[0];
        InvalidateVisual();
        CropModeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Leaves crop mode. Each handle drag has already committed on release, so nothing is left to
    /// commit here.
    /// </summary>
    public void EndCrop()
    {
        if (!IsCropping) return;
        if (_guideOrCropDragging)
        {
            _guideOrCropDragging = false;
            ReleaseMouseCapture();
        }
        _cropImage = null;
        InvalidateVisual();
        CropModeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Back to the whole artwork for every selected picture, in place, in one commit.</summary>
    public void ResetCrop()
    {
        var images = _selection.OfType<ImageElement>().ToList();
        if (images.Count == 0) return;
        foreach (var image in images) ShowroomCrop.Reset(image);
        Refresh();
        Commit();
    }

    private static (double, double, double, double) CropOf(ImageElement image)
        => (image.CropLeft, image.CropTop, image.CropRight, image.CropBottom);

    /// <summary>
    /// The eight crop handles on the kept part of the picture: hx and hy are -1, 0 or 1 along the
    /// artwork's own axes, and Mm is where the handle sits on the design.
    /// </summary>
    private static IEnumerable<(int X, int Y, Point Mm)> CropHandles(ImageElement image)
    {
        var visible = ShowroomCrop.VisibleRect(image);
        for (int hy = -1; hy <= 1; hy++)
            for (int hx = -1; hx <= 1; hx++)
                if (hx != 0 || hy != 0)
                    yield return (hx, hy, ShowroomCrop.ImageToWorld(image,
                        new Point(visible.X + (hx + 1) * visible.Width / 2, visible.Y + (hy + 1) * visible.Height / 2)));
    }

    /// <summary>The whole artwork as a dashed ghost, the kept part outlined, and its handles, in canvas units.</summary>
    private void RenderCrop(DrawingContext dc)
    {
        if (_cropImage is not { } image) return;
        var full = ShowroomCrop.FullSize(image);
        var visible = ShowroomCrop.VisibleRect(image);
        dc.DrawGeometry(CropGhostFill, CropGhostPen,
            CropOutline(image, new Rect(0, 0, full.Width, full.Height)));
        dc.DrawGeometry(null, CropPen, CropOutline(image, visible));
        foreach (var handle in CropHandles(image))
        {
            var at = PlateToCanvas(handle.Mm);
            dc.DrawRectangle(Brushes.White, CropPen, new Rect(at.X - 4, at.Y - 4, 8, 8));
        }
    }

    /// <summary>A rectangle on the artwork, turned and mirrored onto the canvas with the picture.</summary>
    private Geometry CropOutline(ImageElement image, Rect onImage)
    {
        var corners = new[] { onImage.TopLeft, onImage.TopRight, onImage.BottomRight, onImage.BottomLeft }
            .Select(p => PlateToCanvas(ShowroomCrop.ImageToWorld(image, p))).ToList();
        var figure = new PathFigure(corners[0], corners.Skip(1).Select(p => (PathSegment)new LineSegment(p, true)), true);
        return new PathGeometry(new[] { figure });
    }

    // ----- mouse hooks (part 1 calls these first) ------------------------------------

    /// <summary>
    /// Takes a press on a crop handle, or outside the picture while cropping (which ends crop mode),
    /// or on a visible, unlocked guide with the Select tool. A press inside the picture is not taken.
    /// </summary>
    private bool GuideOrCropMouseDown(Point mm, MouseButtonEventArgs e)
    {
        if (_cropImage is { } image)
        {
            double tolerance = PixelsToMm(6);
            var handle = CropHandles(image).FirstOrDefault(h => (h.Mm - mm).Length <= tolerance);
            if (handle.X == 0 && handle.Y == 0)
            {
                if (ShowroomGeometry.HitTest(image, mm, tolerance)) return false;
                EndCrop();
                return true;
            }
            (_cropHandleX, _cropHandleY, _cropBefore) = (handle.X, handle.Y, CropOf(image));
        }
        else
        {
            // A drawing tool starts its shape on a guide rather than moving the guide.
            if (GuidesLocked || Tool != ShowroomTool.Select || GuideAt(mm) is not { } guide) return false;
            (_dragGuide, _dragGuideFromMm) = (guide, guide.Mm);
        }
        CaptureMouse();
        _guideOrCropDragging = true;
        return true;
    }

    private bool GuideOrCropMouseMove(Point mm)
    {
        if (!_guideOrCropDragging) return false;
        if (_dragGuide != null)
        {
            _dragGuide.Mm = _dragGuide.Vertical ? mm.X : mm.Y;
            InvalidateVisual();
        }
        else if (_cropImage is { } image)
        {
            // The dragged edge follows the pointer on the artwork; the other edges keep their crop.
            // Apply keeps the artwork still and stops the kept part going under 2 mm.
            var p = ShowroomCrop.WorldToImage(image, mm);
            var full = ShowroomCrop.FullSize(image);
            ShowroomCrop.Apply(image,
                _cropHandleX < 0 ? p.X / full.Width : image.CropLeft,
                _cropHandleY < 0 ? p.Y / full.Height : image.CropTop,
                _cropHandleX > 0 ? 1 - p.X / full.Width : image.CropRight,
                _cropHandleY > 0 ? 1 - p.Y / full.Height : image.CropBottom);
            NotifyElementsChanged();
        }
        return true;
    }

    /// <summary>Ends the drag with one commit, and only when the guide or the crop moved.</summary>
    private bool GuideOrCropMouseUp(Point mm)
    {
        if (!_guideOrCropDragging) return false;
        _guideOrCropDragging = false;
        ReleaseMouseCapture();
        bool changed = _dragGuide != null
            ? _dragGuide.Mm != _dragGuideFromMm
            : _cropImage != null && CropOf(_cropImage) != _cropBefore;
        _dragGuide = null;
        if (changed) Commit();
        return true;
    }

    // ----- keys ----------------------------------------------------------------------

    private bool HandleCommandKey(KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        switch (e.Key)
        {
            case Key.Delete or Key.Back: DeleteSelection(); return true;
            case Key.Enter when IsCropping: EndCrop(); return true;
            case Key.C when ctrl: CopySelection(); return true;
            case Key.X when ctrl: CutSelection(); return true;
            case Key.V when ctrl: Paste(); return true;
            case Key.D when ctrl: DuplicateSelection(); return true;
            default: return false;
        }
    }

    // ----- commands on the selection -------------------------------------------------

    /// <summary>The selection in drawing order, back to front, whatever order it was clicked in.</summary>
    private List<ShowroomElement> SelectionInDocumentOrder()
        => Document?.Elements.Where(_selection.Contains).ToList() ?? new List<ShowroomElement>();

    public void DeleteSelection()
    {
        if (Document == null || _selection.Count == 0) return;
        Document.Elements.RemoveAll(_selection.Contains);
        SetSelection(Array.Empty<ShowroomElement>());
        Commit();
    }

    public void DuplicateSelection()
    {
        if (_selection.Count == 0) return;
        AddCopies(ShowroomDocument.DeserializeElements(ShowroomDocument.SerializeElements(SelectionInDocumentOrder())));
    }

    public void CopySelection()
    {
        if (_selection.Count > 0) _clipboard.SetElements(ShowroomDocument.SerializeElements(SelectionInDocumentOrder()));
    }

    public void CutSelection()
    {
        CopySelection();
        DeleteSelection();
    }

    /// <summary>
    /// Elements copied in this program come back as copies; otherwise copied files or a copied
    /// picture go to the window to be imported, at the sign's centre.
    /// </summary>
    public void Paste()
    {
        if (Document == null) return;
        if (_clipboard.GetElements() is { } json)
        {
            // The format is the program's own, but another version of it may have written it.
            try { AddCopies(ShowroomDocument.DeserializeElements(json)); }
            catch (JsonException) { }
            return;
        }
        var paths = _clipboard.GetFilePaths();
        var bitmap = paths.Count > 0 ? null : _clipboard.GetImage();
        if (paths.Count > 0 || bitmap != null)
            ImagesRequested?.Invoke(this, new ImagesRequestedEventArgs(paths, bitmap, null));
    }

    /// <summary>
    /// New ids and a little offset. Each group among the copies gets a new GroupId of its own, so a
    /// copy does not join the group it was copied from.
    /// </summary>
    private void AddCopies(List<ShowroomElement> copies)
    {
        var groups = new Dictionary<string, string>();
        foreach (var copy in copies)
        {
            copy.Id = Guid.NewGuid().ToString();
            if (copy.GroupId != null)
                copy.GroupId = groups.TryGetValue(copy.GroupId, out var group) ? group : groups[copy.GroupId] = Guid.NewGuid().ToString();
            copy.X += CopyOffsetMm;
            copy.Y += CopyOffsetMm;
        }
        AddElements(copies);
    }

    /// <summary>
    /// Puts elements in front of the rest, selects them and commits, unless the design would then be
    /// too large to save: measured as the window measures a save, the UTF-8 bytes of its JSON.
    /// </summary>
    private void AddElements(IReadOnlyList<ShowroomElement> elements)
    {
        var doc = Document;
        if (doc == null || elements.Count == 0) return;
        doc.Elements.AddRange(elements);
        if (Encoding.UTF8.GetByteCount(doc.ToJson()) > ShowroomWindow.SaveLimitBytes)
        {
            doc.Elements.RemoveRange(doc.Elements.Count - elements.Count, elements.Count);
            LimitReached?.Invoke(this, "This would make the design too large to save (over "
                + ShowroomWindow.SaveLimitBytes / 1024 / 1024 + " MB), so it was not added.");
            return;
        }
        SetSelection(elements);
        Commit();
    }

    /// <summary>Hidden elements are deselected; the layers panel's eye is the way to show them again.</summary>
    public void HideSelection()
    {
        if (_selection.Count == 0) return;
        foreach (var element in _selection) element.Visible = false;
        SetSelection(Array.Empty<ShowroomElement>());
        Commit();
    }

    public void SetSelectionLocked(bool locked)
    {
        if (_selection.Count == 0) return;
        foreach (var element in _selection) element.Locked = locked;
        Commit();
    }

    public void GroupSelection()
    {
        if (!CanGroup) return;
        string id = Guid.NewGuid().ToString();
        foreach (var element in _selection) element.GroupId = id;
        Commit();
    }

    public void UngroupSelection()
    {
        if (!CanUngroup) return;
        foreach (var element in _selection) element.GroupId = null;
        Commit();
    }

    /// <summary>
    /// Lines up the unlocked elements' outer bounds on the selection's, or on the sign's when asked or
    /// when only one element is selected (aligning one to itself would do nothing).
    /// </summary>
    public void Align(ShowroomAlign edge, bool toPlate)
    {
        var doc = Document;
        var movable = _selection.Where(e => !e.Locked).ToList();
        if (doc == null || movable.Count == 0) return;
        Rect target = toPlate || _selection.Count == 1
            ? new Rect(0, 0, doc.WidthMm, doc.HeightMm)
            : ShowroomGeometry.Union(_selection.Select(ShowroomGeometry.WorldBounds));
        foreach (var element in movable)
        {
            var b = ShowroomGeometry.WorldBounds(element);
            element.X += edge switch
            {
                ShowroomAlign.Left => target.Left - b.Left,
                ShowroomAlign.Centre => target.Left + target.Width / 2 - (b.Left + b.Width / 2),
                ShowroomAlign.Right => target.Right - b.Right,
                _ => 0
            };
            element.Y += edge switch
            {
                ShowroomAlign.Top => target.Top - b.Top,
                ShowroomAlign.Middle => target.Top + target.Height / 2 - (b.Top + b.Height / 2),
                ShowroomAlign.Bottom => target.Bottom - b.Bottom,
                _ => 0
            };
        }
        Commit();
    }

    /// <summary>
    /// Equal gaps between neighbours, the first and last staying put. Three 10 mm wide elements at
    /// 0, 15 and 90 mm end up at 0, 45 and 90.
    /// </summary>
    public void Distribute(bool horizontal)
    {
        var items = _selection.Where(e => !e.Locked)
            .Select(e => (Element: e, Bounds: ShowroomGeometry.WorldBounds(e)))
            .OrderBy(t => horizontal ? t.Bounds.Left : t.Bounds.Top).ToList();
        if (items.Count < 3) return;
        double start = horizontal ? items[0].Bounds.Left : items[0].Bounds.Top;
        double end = horizontal ? items[^1].Bounds.Right : items[^1].Bounds.Bottom;
        double gap = (end - start - items.Sum(t => horizontal ? t.Bounds.Width : t.Bounds.Height)) / (items.Count - 1);
        double at = start;
        foreach (var (element, bounds) in items)
        {
            if (horizontal) element.X += at - bounds.Left;
            else element.Y += at - bounds.Top;
            at += (horizontal ? bounds.Width : bounds.Height) + gap;
        }
        Commit();
    }

    /// <summary>
    /// Mirrors each element within its own box. A line is drawn corner to corner, so either flip
    /// swaps it onto the other diagonal; its mirror flags would not move it.
    /// </summary>
    public void Flip(bool horizontal)
    {
        if (_selection.Count == 0) return;
        foreach (var element in _selection)
        {
            if (element is LineElement line) line.FlipVertical = !line.FlipVertical;
            else if (horizontal) element.MirrorX = !element.MirrorX;
            else element.MirrorY = !element.MirrorY;
        }
        Commit();
    }

    public void BringToFront() => MoveSelectionToEnd(front: true);

    public void SendToBack() => MoveSelectionToEnd(front: false);

    public void BringForward() => StepSelection(forward: true);

    public void SendBackward() => StepSelection(forward: false);

    /// <summary>Later in Elements is drawn on top. The selection keeps its own order.</summary>
    private void MoveSelectionToEnd(bool front)
    {
        var moved = SelectionInDocumentOrder();
        if (moved.Count == 0) return;
        var list = Document!.Elements;
        list.RemoveAll(_selection.Contains);
        list.InsertRange(front ? list.Count : 0, moved);
        Commit();
    }

    /// <summary>
    /// One place up or down: each selected element swaps with the unselected neighbour on that side,
    /// walking from that end so a run of selected elements moves together.
    /// </summary>
    private void StepSelection(bool forward)
    {
        var list = Document?.Elements;
        if (list == null || _selection.Count == 0) return;
        for (int n = 0; n < list.Count - 1; n++)
        {
            int i = forward ? list.Count - 2 - n : n + 1;
            int j = forward ? i + 1 : i - 1;
            if (_selection.Contains(list[i]) && !_selection.Contains(list[j])) (list[i], list[j]) = (list[j], list[i]);
        }
        Commit();
    }

    /// <summary>
    /// The layers panel's drop. Its list is shown front first, so "above" a row is after it in
    /// Elements. The moved elements keep their drawing order whatever order they were clicked in.
    /// </summary>
    public void MoveElementsRelativeTo(IReadOnlyList<ShowroomElement> elements, ShowroomElement target, bool above)
    {
        var list = Document?.Elements;
        if (list == null || elements.Contains(target) || !list.Contains(target)) return;
        var moved = list.Where(e => elements.Contains(e)).ToList();
        if (moved.Count == 0) return;
        list.RemoveAll(moved.Contains);
        list.InsertRange(list.IndexOf(target) + (above ? 1 : 0), moved);
        Commit();
    }

    // ----- adding --------------------------------------------------------------------

    /// <summary>
    /// A triangle is a three-sided polygon, named so the layers list says what it is; stars and
    /// arrows are polygon kinds the renderer draws itself. An arrow gets a box twice as wide.
    /// </summary>
    public void AddShape(string kind)
    {
        var doc = Document;
        if (doc == null) return;
        double size = Math.Min(doc.WidthMm, doc.HeightMm) * 0.4;
        double width = kind == "Arrow" ? Math.Min(size * 2, doc.WidthMm * 0.8) : size;
        var shape = kind == "Triangle"
            ? new PolygonElement { Kind = "Polygon", Sides = 3, Name = "Triangle" }
            : new PolygonElement { Kind = kind };
        AddCentred(shape, width, size, null);
    }

    /// <summary>A square QR code, 30% of the sign's shorter side, in the middle.</summary>
    public void AddQr(string text)
    {
        var doc = Document;
        if (doc == null) return;
        double side = Math.Min(doc.WidthMm, doc.HeightMm) * 0.3;
        AddCentred(new QrElement { Text = text }, side, side, null);
    }

    /// <summary>
    /// A picture at its size at 96 dpi, shrunk to fit inside the sign when larger: a 3000 px SVG
    /// would otherwise be 794 mm wide. Centred on the given point, or on the sign.
    /// </summary>
    public void AddImage(string hash, int widthPx, int heightPx, string name, Point? centreMm)
    {
        var doc = Document;
        if (doc == null) return;
        double width = widthPx * 25.4 / 96, height = heightPx * 25.4 / 96;
        double scale = Math.Min(1, Math.Min(doc.WidthMm / width, doc.HeightMm / height));
        AddCentred(new ImageElement { ImageHash = hash, Name = name }, width * scale, height * scale, centreMm);
    }

    private void AddCentred(ShowroomElement element, double width, double height, Point? centreMm)
    {
        var centre = centreMm ?? new Point(Document!.WidthMm / 2, Document.HeightMm / 2);
        (element.X, element.Y, element.Width, element.Height) = (centre.X - width / 2, centre.Y - height / 2, width, height);
        AddElements(new[] { element });
    }

    // ----- dropping files ------------------------------------------------------------

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        e.Effects = Document != null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Dropped files go to the window to be imported, the first centred where it was dropped.</summary>
    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        if (Document == null || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
        e.Handled = true;
        ImagesRequested?.Invoke(this, new ImagesRequestedEventArgs(paths, null, CanvasToPlate(e.GetPosition(this))));
    }
}
