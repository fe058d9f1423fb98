using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BRIREREL.Helpers;
using BRIREREL.Models.Showroom;
using BRIREREL.Services;

namespace BRIREREL.Controls;

/// <summary>
/// The Showroom's design surface. The document is kept in plate millimetres and drawn through
/// <see cref="ShowroomRenderer"/> on a pasteboard; the control's own units (DIPs, the same as the scroll
/// content's) are reached through <see cref="PlateToCanvas"/>. Mouse edits change the elements live and
/// end in one <see cref="Commit"/>, which is one step of undo.
/// </summary>
public sealed class ShowroomCanvas : FrameworkElement
{
    /// <summary>WPF units (1/96 inch) per millimetre at 100 %: 96 / 25.4 ≈ 3.78.</summary>
    private const double DipsPerMm = 96.0 / 25.4;

    /// <summary>Room around the plate, DIPs, so handles and the rotate knob on its edges stay reachable.</summary>
    private const double Pasteboard = 40;

    /// <summary>On-screen sizes, DIPs: half a handle, the rotate knob's distance above the frame, the reach
    /// of a click on a thin element, the snapping distance, and the travel that turns a click into a drag.</summary>
    private const double HandlePx = 4, RotatePx = 24, HitPx = 4, SnapPx = 5, ClickPx = 4;

    /// <summary>The longest side of the bitmap a grey or black-and-white preview is drawn into: a 5000 mm
    /// plate at 800 % would otherwise be over 150,000 pixels wide.</summary>
    private const double MaxTonePixels = 4096;

    /// <summary>How far a duplicate or a paste lands from its original, so it can be seen, mm.</summary>
    private const double CopyOffsetMm = 5;

    private enum DragKind { None, Move, Handle, Rotate, Marquee, Draw, Pan }

    /// <summary>The resize handles as -1/0/1 steps across the frame, corners first; (0, 0) stands for the rotate knob.</summary>
    private static readonly (int X, int Y)[] Handles = { (-1, -1), (1, -1), (1, 1), (-1, 1), (0, -1), (1, 0), (0, 1), (-1, 0) };

    private static readonly Brush AccentBrush = Frozen(new SolidColorBrush(Color.FromRgb(37, 99, 235)));
    private static readonly Brush MarqueeBrush = Frozen(new SolidColorBrush(Color.FromArgb(40, 37, 99, 235)));
    private static readonly Pen AccentPen = Frozen(new Pen(AccentBrush, 1));
    private static readonly Pen PlatePen = Frozen(new Pen(Brushes.Gray, 1));
    private static readonly Pen GuidePen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0, 170, 220)), 1));
    private static readonly Pen CropPen = Frozen(new Pen(AccentBrush, 1.5));
    private static readonly Pen CropGhostPen = Frozen(new Pen(CropPen.Brush, 1) { DashStyle = DashStyles.Dash });
    private static readonly Brush CropGhostFill = MarqueeBrush;

    private readonly IShowroomClipboard _clipboard = new WindowsShowroomClipboard();

    private ShowroomDocument? _document;
    private readonly List<ShowroomElement> _selection = new();
    private readonly ShowroomHistory _history = new();

    private ShowroomTool _tool;
    private double _zoom = 1;
    private ShowroomPreviewTone _previewTone;
    private TextElement? _editingElement;

    private DragKind _drag;
    /// <summary>Set once the pointer has travelled ClickPx, so a plain click neither nudges nor snaps.</summary>
    private bool _moved;
    private Point _dragStartMm, _lastMm, _panLast;
    private int _hx, _hy;
    /// <summary>The handles' frame (or, for a move, the dragged elements' bounds) when the drag began, mm.</summary>
    private Rect _frameStart;
    private double _startAngle;
    private bool _marqueeAdds;
    private List<(ShowroomElement Element, ElementSnapshot Start)> _dragged = new();
    private ShowroomElement? _drawn;

    /// <summary>True while the canvas holds the mouse for a guide or crop-handle drag.</summary>
    private bool _guideOrCropDragging;

    private bool _guidesVisible = true;
    private ShowroomGuide? _dragGuide;
    private double _dragGuideFromMm;

    /// <summary>The picture in crop mode, or null when not cropping.</summary>
    private ImageElement? _cropImage;
    private int _cropHandleX, _cropHandleY;
    private (double, double, double, double) _cropBefore;

    public ShowroomCanvas()
    {
        // Pictures dropped from Explorer are taken in OnDrop.
        AllowDrop = true;
    }

    public event EventHandler? SelectionChanged;
    /// <summary>After every commit, undo and redo, and a new document: the layers list rebuilds on it.</summary>
    public event EventHandler? DocumentChanged;
    /// <summary>Live, uncommitted changes: each step of a drag, and NotifyElementsChanged.</summary>
    public event EventHandler? ElementsChanging;
    public event EventHandler? ToolChanged;
    /// <summary>Zoom or document size changed, so whatever lies over the canvas must move.</summary>
    public event EventHandler? ViewChanged;
    /// <summary>A middle-button drag: the pointer's travel since the last report, DIPs.</summary>
    public event EventHandler<Vector>? PanRequested;
    public event EventHandler<TextElement>? TextEditRequested;
    public event EventHandler? CropModeChanged;
    public event EventHandler<ImagesRequestedEventArgs>? ImagesRequested;
    public event EventHandler<string>? LimitReached;

    // ----- state ---------------------------------------------------------------------

    /// <summary>Setting it starts a fresh history and selection.</summary>
    public ShowroomDocument? Document
    {
        get => _document;
        set
        {
            if (IsCropping) EndCrop();
            _document = value;
            _selection.Clear();
            _history.Reset(value);
            InvalidateMeasure();
            InvalidateVisual();
            DocumentChanged?.Invoke(this, EventArgs.Empty);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ShowroomRenderer.ImageResolver? ImageResolver { get; set; }

    /// <summary>A copy, so a caller can loop over it while the selection changes.</summary>
    public IReadOnlyList<ShowroomElement> SelectedElements => _selection.ToArray();

    /// <summary>Raises ToolChanged whoever changes it, so the tool buttons follow the canvas going back to Select.</summary>
    public ShowroomTool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            _tool = value;
            Cursor = value == ShowroomTool.Select ? null : Cursors.Cross;
            ToolChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>1 = 100 %. Held to the zoom slider's 0.1 to 8, so a centre ZoomToRect returns belongs to the zoom in use.</summary>
    public double Zoom
    {
        get => _zoom;
        set
        {
            _zoom = Math.Clamp(value, 0.1, 8);
            InvalidateMeasure();
            InvalidateVisual();
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Canvas units per mm: at 100 % a millimetre is drawn at its real size on a 96-DPI screen, the
    /// same scale the inline editor sizes its font at.</summary>
    public double CanvasUnitsPerMm => _zoom * DipsPerMm;

    /// <summary>A drag holds the mouse, so a sync must not swap the document now.</summary>
    public bool IsInteracting => _drag != DragKind.None || _guideOrCropDragging;

    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;

    public bool SnapEnabled { get; set; } = true;

    /// <summary>Screen only: printing and export draw the real colours.</summary>
    public ShowroomPreviewTone PreviewTone
    {
        get => _previewTone;
        set { _previewTone = value; InvalidateVisual(); }
    }

    /// <summary>The text under the inline editor's box: left out of drawing, handles and hit tests, or the
    /// transparent box would show the words twice.</summary>
    public TextElement? EditingElement
    {
        get => _editingElement;
        set { _editingElement = value; InvalidateVisual(); }
    }

    // ----- units -----------------------------------------------------------------------

    public Point PlateToCanvas(Point mm) => new(Pasteboard + mm.X * CanvasUnitsPerMm, Pasteboard + mm.Y * CanvasUnitsPerMm);

    private Point CanvasToPlate(Point canvasPoint) =>
        new((canvasPoint.X - Pasteboard) / CanvasUnitsPerMm, (canvasPoint.Y - Pasteboard) / CanvasUnitsPerMm);

    private double PixelsToMm(double px) => px / CanvasUnitsPerMm;

    /// <summary>Zooms so the plate fills the viewport inside the pasteboard.</summary>
    public void FitTo(Size viewport)
    {
        if (_document == null || viewport.Width <= 0 || viewport.Height <= 0) return;
        Zoom = Math.Min((viewport.Width - 2 * Pasteboard) / (_document.WidthMm * DipsPerMm),
                        (viewport.Height - 2 * Pasteboard) / (_document.HeightMm * DipsPerMm));
    }

    /// <summary>Zooms so <paramref name="boundsMm"/> fills 80 % of the viewport and returns its centre in canvas
    /// units at that zoom. A flat rect (a level line) counts as one DIP thick.</summary>
    public Point ZoomToRect(Rect boundsMm, Size viewport)
    {
        Zoom = Math.Min(viewport.Width * 0.8 / Math.Max(boundsMm.Width * DipsPerMm, 1),
                        viewport.Height * 0.8 / Math.Max(boundsMm.Height * DipsPerMm, 1));
        return PlateToCanvas(new Point(boundsMm.X + boundsMm.Width / 2, boundsMm.Y + boundsMm.Height / 2));
    }

    // ----- selection and history -----------------------------------------------------

    /// <summary>Exactly these elements, not their groups: the inline editor selects one emptied text to delete it.</summary>
    public void Select(IEnumerable<ShowroomElement> elements) => SetSelection(elements);

    public void SelectAll() => SetSelection(_document?.Elements.Where(e => e.Visible) ?? Enumerable.Empty<ShowroomElement>());

    public Rect? SelectionBoundsMm() =>
        _selection.Count == 0 ? null : ShowroomGeometry.Union(_selection.Select(ShowroomGeometry.WorldBounds));

    private void SetSelection(IEnumerable<ShowroomElement> elements)
    {
        // Taken before the clear below, as the caller may hand in a query over the selection itself.
        var list = elements.Where(e => _document?.Elements.Contains(e) == true).Distinct().ToList();
        if (list.SequenceEqual(_selection)) return;
        if (IsCropping) EndCrop();
        _selection.Clear();
        _selection.AddRange(list);
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Clicking any member of a group selects the whole group.</summary>
    private IEnumerable<ShowroomElement> WithGroup(ShowroomElement element) =>
        element.GroupId == null ? new[] { element } : _document!.Elements.Where(e => e.GroupId == element.GroupId);

    /// <summary>Records the document as one undo step and tells the panels.</summary>
    public void Commit()
    {
        if (_document == null) return;
        _history.Push(_document);
        InvalidateMeasure();
        InvalidateVisual();
        DocumentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Redraw only, for example after a picture has downloaded; commits nothing.</summary>
    public void Refresh() => InvalidateVisual();

    public void NotifyElementsChanged()
    {
        InvalidateVisual();
        ElementsChanging?.Invoke(this, EventArgs.Empty);
    }

    public void Undo()
    {
        if (IsCropping) EndCrop();
        Restore(_history.Undo());
    }

    public void Redo()
    {
        if (IsCropping) EndCrop();
        Restore(_history.Redo());
    }

    /// <summary>Swaps in a state from the history without resetting it. Its elements are new objects, so the
    /// selection is carried over by Id.</summary>
    private void Restore(ShowroomDocument? doc)
    {
        if (doc == null) return;
        var ids = _selection.Select(e => e.Id).ToHashSet();
        _document = doc;
        _selection.Clear();
        _selection.AddRange(doc.Elements.Where(e => ids.Contains(e.Id)));
        InvalidateMeasure();
        InvalidateVisual();
        DocumentChanged?.Invoke(this, EventArgs.Empty);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Topmost first: the last element stored is drawn last, on top.</summary>
    private ShowroomElement? HitTestElement(Point mm)
    {
        if (_document == null) return null;
        var tolerance = PixelsToMm(HitPx);
        for (var i = _document.Elements.Count - 1; i >= 0; i--)
        {
            var e = _document.Elements[i];
            if (e.Visible && !ReferenceEquals(e, _editingElement) && ShowroomGeometry.HitTest(e, mm, tolerance)) return e;
        }
        return null;
    }

    // ----- layout and drawing ----------------------------------------------------------

    /// <summary>The plate at the zoom plus the pasteboard; the ScrollViewer measures with infinite room.</summary>
    protected override Size MeasureOverride(Size availableSize) => _document == null
        ? new Size()
        : new Size(_document.WidthMm * CanvasUnitsPerMm + 2 * Pasteboard, _document.HeightMm * CanvasUnitsPerMm + 2 * Pasteboard);

    protected override void OnRender(DrawingContext dc)
    {
        // Transparent still takes the mouse, so clicks, marquees and right-clicks off the plate reach the canvas.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var doc = _document;
        if (doc == null) return;

        var devicePx = CanvasUnitsPerMm * VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (_previewTone != ShowroomPreviewTone.Colour)
            devicePx = Math.Min(devicePx, MaxTonePixels / Math.Max(doc.WidthMm, doc.HeightMm));
        var options = new ShowroomRenderOptions
        {
            Images = ImageResolver,
            DevicePixelsPerMm = devicePx,
            Skip = e => ReferenceEquals(e, _editingElement),
        };
        var plate = new Rect(PlateToCanvas(new Point()), PlateToCanvas(new Point(doc.WidthMm, doc.HeightMm)));
        if (_previewTone == ShowroomPreviewTone.Colour)
        {
            dc.PushTransform(new TranslateTransform(Pasteboard, Pasteboard));
            ShowroomRenderer.Render(doc, dc, CanvasUnitsPerMm, options);
            dc.Pop();
        }
        else
        {
            // The tones work on pixels, so the design is drawn into a bitmap at screen resolution first.
            dc.DrawImage(ShowroomTone.Apply(ShowroomRenderer.RenderToBitmap(doc, devicePx * 25.4, options), _previewTone), plate);
        }
        dc.DrawRectangle(null, PlatePen, plate);

        RenderGuides(dc);
        if (!IsCropping) RenderSelection(dc);
        if (_drag == DragKind.Marquee)
            dc.DrawRectangle(MarqueeBrush, AccentPen, new Rect(PlateToCanvas(_dragStartMm), PlateToCanvas(_lastMm)));
        if (IsCropping) RenderCrop(dc);
    }

    private void RenderSelection(DrawingContext dc)
    {
        foreach (var e in _selection.Where(e => !ReferenceEquals(e, _editingElement)))
            DrawOutline(dc, ShowroomGeometry.Corners(e));
        if (Frame() is not (Rect box, double rotation)) return;
        if (_selection.Count > 1) DrawOutline(dc, new[] { box.TopLeft, box.TopRight, box.BottomRight, box.BottomLeft });
        dc.DrawLine(AccentPen, PlateToCanvas(HandleMm(box, rotation, 0, -1)), PlateToCanvas(HandleMm(box, rotation, 0, 0)));
        foreach (var (hx, hy) in ActiveHandles())
        {
            var p = PlateToCanvas(HandleMm(box, rotation, hx, hy));
            if (hx == 0 && hy == 0) dc.DrawEllipse(Brushes.White, AccentPen, p, HandlePx, HandlePx);
            else dc.DrawRectangle(Brushes.White, AccentPen, new Rect(p.X - HandlePx, p.Y - HandlePx, 2 * HandlePx, 2 * HandlePx));
        }
    }

    private void DrawOutline(DrawingContext dc, IReadOnlyList<Point> cornersMm)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(PlateToCanvas(cornersMm[0]), false, true);
            g.PolyLineTo(cornersMm.Skip(1).Select(PlateToCanvas).ToList(), true, false);
        }
        dc.DrawGeometry(null, AccentPen, geometry);
    }

    /// <summary>The box the handles sit on: one element's own rotated box, or the bounds of several. None while
    /// anything selected is locked or being typed into.</summary>
    private (Rect Box, double Rotation)? Frame()
    {
        if (_selection.Count == 0 || _selection.Any(e => e.Locked || ReferenceEquals(e, _editingElement))) return null;
        return _selection.Count == 1
            ? (ShowroomGeometry.Box(_selection[0]), _selection[0].RotationDeg)
            : (SelectionBoundsMm()!.Value, 0);
    }

    /// <summary>Eight handles for one element; the four corners for several, which scale as one block; then the knob.</summary>
    private IEnumerable<(int X, int Y)> ActiveHandles() => (_selection.Count == 1 ? Handles : Handles.Take(4)).Append((0, 0));

    /// <summary>Where handle (hx, hy) lies, mm; (0, 0) is the rotate knob, RotatePx above the top edge.</summary>
    private Point HandleMm(Rect box, double rotation, int hx, int hy)
    {
        var centre = Centre(box);
        var local = hx == 0 && hy == 0
            ? new Point(centre.X, box.Top - PixelsToMm(RotatePx))
            : new Point(centre.X + hx * box.Width / 2, centre.Y + hy * box.Height / 2);
        return ShowroomGeometry.Rotate(local, centre, rotation);
    }

    private (int X, int Y)? HandleUnder(Point mm)
    {
        if (Frame() is not (Rect box, double rotation)) return null;
        foreach (var h in ActiveHandles())
            if ((HandleMm(box, rotation, h.X, h.Y) - mm).Length <= PixelsToMm(HandlePx + 2)) return h;
        return null;
    }

    private static Point Centre(Rect r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    // ----- mouse -----------------------------------------------------------------------

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // The accelerators belong to the canvas, so it takes focus whichever button is pressed.
        Focus();
        if (_document == null || _drag != DragKind.None) return;
        var mm = CanvasToPlate(e.GetPosition(this));
        switch (e.ChangedButton)
        {
            case MouseButton.Left:
                if (!GuideOrCropMouseDown(mm, e) && !IsCropping) LeftDown(mm, e.ClickCount);
                break;
            case MouseButton.Middle:
                // Measured against the window, since the canvas itself moves as the view scrolls.
                _panLast = e.GetPosition(Window.GetWindow(this));
                BeginDrag(DragKind.Pan, mm);
                break;
            case MouseButton.Right:
                var hit = HitTestElement(mm);
                if (hit == null) SetSelection(Array.Empty<ShowroomElement>());
                else if (!_selection.Contains(hit)) SetSelection(WithGroup(hit));
                UpdateContextGuide(mm);
                // Left unhandled: the context menu opens on the release.
                return;
            default:
                return;
        }
        // Handled, or the ScrollViewer would take the focus back.
        e.Handled = true;
    }

    private void LeftDown(Point mm, int clickCount)
    {
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (_tool != ShowroomTool.Select)
        {
            StartDrawing(mm);
            return;
        }
        if (HandleUnder(mm) is (int hx, int hy))
        {
            (_hx, _hy) = (hx, hy);
            _frameStart = Frame()!.Value.Box;
            _startAngle = ShowroomGeometry.AngleFromCentre(Centre(_frameStart), mm);
            StartEditDrag(hx == 0 && hy == 0 ? DragKind.Rotate : DragKind.Handle, mm);
            return;
        }
        var hit = HitTestElement(mm);
        if (hit == null)
        {
            _marqueeAdds = shift;
            if (!shift) SetSelection(Array.Empty<ShowroomElement>());
            BeginDrag(DragKind.Marquee, mm);
        }
        else if (clickCount == 2 && hit is TextElement text) TextEditRequested?.Invoke(this, text);
        else if (clickCount == 2 && hit is ImageElement)
        {
            SetSelection(new[] { hit });
            BeginCrop();
        }
        else if (shift)
        {
            var group = WithGroup(hit).ToList();
            SetSelection(_selection.Contains(hit) ? _selection.Except(group) : _selection.Concat(group));
        }
        else
        {
            if (!_selection.Contains(hit)) SetSelection(WithGroup(hit));
            StartEditDrag(DragKind.Move, mm);
        }
    }

    /// <summary>Snapshots the unlocked part of the selection: locked elements can be selected, not dragged.</summary>
    private void StartEditDrag(DragKind kind, Point mm)
    {
        _dragged = _selection.Where(e => !e.Locked).Select(e => (e, ElementSnapshot.Of(e))).ToList();
        if (_dragged.Count == 0) return;
        if (kind == DragKind.Move) _frameStart = ShowroomGeometry.Union(_dragged.Select(d => ShowroomGeometry.WorldBounds(d.Element)));
        BeginDrag(kind, mm);
    }

    private void StartDrawing(Point mm)
    {
        _drawn = _tool switch
        {
            ShowroomTool.Rectangle => new RectElement(),
            ShowroomTool.Ellipse => new EllipseElement(),
            ShowroomTool.Line => new LineElement(),
            _ => new TextElement(),
        };
        _document!.Elements.Add(_drawn);
        // Selected before snapping, so the new element does not snap to itself.
        SetSelection(new[] { _drawn });
        mm = Snapped(mm);
        (_drawn.X, _drawn.Y) = (mm.X, mm.Y);
        BeginDrag(DragKind.Draw, mm);
    }

    private void BeginDrag(DragKind kind, Point mm)
    {
        _drag = kind;
        _moved = false;
        _dragStartMm = _lastMm = mm;
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var mm = CanvasToPlate(e.GetPosition(this));
        if (GuideOrCropMouseMove(mm) || _drag == DragKind.None) return;
        _lastMm = mm;
        if (_drag == DragKind.Pan)
        {
            var p = e.GetPosition(Window.GetWindow(this));
            PanRequested?.Invoke(this, p - _panLast);
            _panLast = p;
            return;
        }
        if (!_moved && (mm - _dragStartMm).Length < PixelsToMm(ClickPx)) return;
        _moved = true;
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (_drag)
        {
            case DragKind.Marquee:
                InvalidateVisual();
                return;
            case DragKind.Move:
                var delta = mm - _dragStartMm;
                var moved = _frameStart;
                moved.Offset(delta);
                delta += SnapDelta(moved);
                foreach (var (element, start) in _dragged)
                    (element.X, element.Y) = (start.Box.X + delta.X, start.Box.Y + delta.Y);
                break;
            case DragKind.Handle:
                Resize(Snapped(mm), shift);
                break;
            case DragKind.Rotate:
                var pivot = Centre(_frameStart);
                var turn = ShowroomGeometry.AngleFromCentre(pivot, mm) - _startAngle;
                if (shift) turn = ShowroomGeometry.SnapAngle(turn, 15);
                foreach (var (element, start) in _dragged) ShowroomGroupTransform.RotateAbout(element, start, pivot, turn);
                break;
            case DragKind.Draw:
                Draw(Snapped(mm));
                break;
        }
        InvalidateVisual();
        ElementsChanging?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One element follows its handle; several scale as one block about the opposite corner.</summary>
    private void Resize(Point mm, bool shift)
    {
        if (_dragged.Count > 1)
        {
            var scale = ShowroomGroupTransform.ScaleFromCorner(_frameStart, _hx, _hy, mm);
            var anchor = ShowroomGroupTransform.AnchorFor(_frameStart, _hx, _hy);
            foreach (var (element, start) in _dragged) ShowroomGroupTransform.ScaleAbout(element, start, anchor, scale);
            return;
        }
        var (el, snapshot) = _dragged[0];
        // Pictures and QR codes keep their shape from a corner, anything else with Shift; only a line may go flat.
        var box = ShowroomGeometry.ResizeFromHandle(snapshot.Box, snapshot.Rotation, _hx, _hy, mm,
            shift || el is ImageElement or QrElement, el is LineElement ? 0 : 0.5);
        (el.X, el.Y, el.Width, el.Height) = (box.X, box.Y, box.Width, box.Height);
        if (el is TextElement text) ShowroomRenderer.AutoSizeText(text);
    }

    /// <summary>The new element spans the drag; a line runs bottom-left to top-right when dragged that way.</summary>
    private void Draw(Point mm)
    {
        var el = _drawn!;
        var box = new Rect(_dragStartMm, mm);
        (el.X, el.Y, el.Width, el.Height) = (box.X, box.Y, box.Width, box.Height);
        if (el is LineElement line) line.FlipVertical = (mm.X < _dragStartMm.X) != (mm.Y < _dragStartMm.Y);
        if (el is TextElement text) ShowroomRenderer.AutoSizeText(text);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton == MouseButton.Left && GuideOrCropMouseUp(CanvasToPlate(e.GetPosition(this)))) return;
        if (_drag != DragKind.None && e.ChangedButton == (_drag == DragKind.Pan ? MouseButton.Middle : MouseButton.Left)) EndDrag();
    }

    /// <summary>Capture lost mid-drag (another window, a message box) ends the drag as a release would.</summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_drag != DragKind.None) EndDrag();
        // A guide or crop-handle drag ends too, so IsInteracting does not stay true.
        if (_guideOrCropDragging) GuideOrCropMouseUp(_lastMm);
    }

    private void EndDrag()
    {
        var drag = _drag;
        // Cleared before the release, whose LostMouseCapture would otherwise end the drag again.
        _drag = DragKind.None;
        ReleaseMouseCapture();
        InvalidateVisual();
        if (drag == DragKind.Marquee)
        {
            var area = new Rect(_dragStartMm, _lastMm);
            var inside = _document!.Elements.Where(e => e.Visible && !ReferenceEquals(e, _editingElement)
                                                        && area.Contains(ShowroomGeometry.WorldBounds(e)));
            SetSelection((_marqueeAdds ? _selection : Enumerable.Empty<ShowroomElement>()).Concat(inside.SelectMany(WithGroup)));
        }
        else if (drag == DragKind.Draw) FinishDrawing();
        else if (drag is DragKind.Move or DragKind.Handle or DragKind.Rotate
                 && _dragged.Any(d => ElementSnapshot.Of(d.Element) != d.Start)) Commit();
    }

    /// <summary>Commits the new element, goes back to Select, and opens a new text for typing.</summary>
    private void FinishDrawing()
    {
        var el = _drawn!;
        _drawn = null;
        if (el is TextElement text)
        {
            // Clicked, or dragged too narrow to hold a word: as wide as its words, plus 1 mm so they do not wrap.
            if (el.Width < PixelsToMm(ClickPx)) el.Width = ShowroomRenderer.MeasureUnwrapped(text).Width + 1;
            ShowroomRenderer.AutoSizeText(text);
        }
        else if (!_moved)
        {
            // A click gives a quarter of the plate's shorter side, 27.75 mm on a 520 x 111 mm plate; a line lies level.
            var size = Math.Min(_document!.WidthMm, _document.HeightMm) / 4;
            (el.Width, el.Height) = (size, el is LineElement ? 0 : size);
        }
        Commit();
        Tool = ShowroomTool.Select;
        if (el is TextElement edit) TextEditRequested?.Invoke(this, edit);
    }

    // ----- snapping --------------------------------------------------------------------

    private Point Snapped(Point mm) => mm + SnapDelta(new Rect(mm, new Size()));

    /// <summary>
    /// How far to shift <paramref name="box"/> (mm) so that its nearest edge or centre lands on an edge or centre
    /// of the plate or of another visible element, or on a shown guide, within SnapPx; x and y snap apart.
    /// </summary>
    private Vector SnapDelta(Rect box)
    {
        if (!SnapEnabled || _document == null) return new Vector();
        var doc = _document;
        var targets = doc.Elements.Where(e => e.Visible && !_selection.Contains(e)).Select(ShowroomGeometry.WorldBounds)
            .Append(new Rect(0, 0, doc.WidthMm, doc.HeightMm)).ToList();
        var guides = doc.Guides.Where(_ => GuidesVisible).ToList();
        return new Vector(
            Nearest(new[] { box.Left, box.Left + box.Width / 2, box.Right },
                targets.SelectMany(r => new[] { r.Left, r.Left + r.Width / 2, r.Right }).Concat(guides.Where(g => g.Vertical).Select(g => g.Mm))),
            Nearest(new[] { box.Top, box.Top + box.Height / 2, box.Bottom },
                targets.SelectMany(r => new[] { r.Top, r.Top + r.Height / 2, r.Bottom }).Concat(guides.Where(g => !g.Vertical).Select(g => g.Mm))));
    }

    private double Nearest(double[] edges, IEnumerable<double> targets)
    {
        double best = 0, reach = PixelsToMm(SnapPx);
        foreach (var target in targets)
            foreach (var edge in edges)
                if (Math.Abs(target - edge) < reach) (reach, best) = (Math.Abs(target - edge), target - edge);
        return best;
    }

    // ----- keys ------------------------------------------------------------------------

    /// <summary>The window binds only Ctrl+S and Ctrl+Tab, and the menus' gestures are labels, so the editing
    /// keys are taken here; HandleCommandKey takes delete, Enter in crop mode and the clipboard keys first.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (!HandleCommandKey(e))
        {
            if (ctrl && e.Key == Key.Z && !shift) Undo();
            else if (ctrl && (e.Key == Key.Y || e.Key == Key.Z)) Redo();
            else if (ctrl && e.Key == Key.A) SelectAll();
            else if (e.Key == Key.Escape)
            {
                if (IsCropping) EndCrop();
                else if (_tool != ShowroomTool.Select) Tool = ShowroomTool.Select;
                else SetSelection(Array.Empty<ShowroomElement>());
            }
            else return;
        }
        e.Handled = true;
    }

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

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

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
            dc.DrawRectangle(Brushes.White, CropPen, new Rect(at.X - HandlePx, at.Y - HandlePx, 2 * HandlePx, 2 * HandlePx));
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

    // ----- guide and crop drags (the mouse handlers ask these first) ---------------------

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
            // A drawing tool starts its shape on a guide rather than moving the guide; a selection handle on a guide keeps its press.
            if (GuidesLocked || Tool != ShowroomTool.Select || HandleUnder(mm) != null || GuideAt(mm) is not { } guide) return false;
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

    // ----- commands on the selection: each that changes the design ends in one Commit, one step of undo -----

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
        double width = widthPx / DipsPerMm, height = heightPx / DipsPerMm;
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

/// <summary>What a left-button drag on the canvas does: select and edit, or draw a new element of that kind.</summary>
public enum ShowroomTool { Select, Rectangle, Ellipse, Line, Text }
