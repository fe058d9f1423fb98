using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Controls;

/// <summary>
/// The layers palette: one row per element, in the order wanted here rather than the order stored - the top of
/// the list draws last, i.e. on top - with its selection mirroring the canvas's. Reordering is drag and drop
/// rather than Bring-to-front buttons, and goes through <see cref="ShowroomCanvas.MoveElementsRelativeTo"/>.
/// </summary>
public partial class ShowroomLayersPanel : UserControl
{
    private ShowroomCanvas? _canvas;

    /// Set while the list is being written to by the canvas rather than clicked, so that building the rows
    /// and ticking the selection do not bounce back as document changes.
    private bool _updating;

    /// A private tag rather than a reused clipboard format, so that dragging a row cannot be mistaken for
    /// something Edit ▸ Paste would accept.
    private const string DragFormat = "BRIREREL.ShowroomLayers";
    private Point _dragStart;
    private bool _dragArmed;

    /// The row under the pointer, whose border line marks where the drop would land and is the thing to take
    /// back off when the drag leaves it or finishes.
    private ListBoxItem? _dropMarked;

    public ShowroomLayersPanel()
    {
        InitializeComponent();
    }

    public void Attach(ShowroomCanvas canvas)
    {
        _canvas = canvas;
        // Every document change rebuilds all the rows rather than patching them.
        canvas.DocumentChanged += (_, _) => Rebuild();
        canvas.SelectionChanged += (_, _) => SyncSelection();
        Rebuild();
    }

    private void Rebuild()
    {
        _updating = true;
        try
        {
            var doc = _canvas?.Document;
            // Reversed so that the last element stored, the one drawn on top, heads the list:
            // elements A, B, C become rows C, B, A.
            LayerList.ItemsSource = doc == null
                ? null
                : doc.Elements.AsEnumerable().Reverse().Select(e => new LayerRow(e, OnRowChanged)).ToList();
        }
        finally
        {
            _updating = false;
        }
        // Runs after _updating is reset, because SyncSelection sets and clears the flag itself.
        SyncSelection();
    }

    /// <summary>
    /// Ticks in the list exactly the elements the canvas has selected - and clears any an earlier mirror left
    /// behind.
    /// </summary>
    private void SyncSelection()
    {
        if (_canvas == null) return;

        _updating = true;
        try
        {
            // Cleared first, so a row whose element is no longer selected on the canvas is
            // unticked.
            LayerList.SelectedItems.Clear();
            foreach (LayerRow row in LayerList.Items)
            {
                if (_canvas.SelectedElements.Contains(row.Element))
                    LayerList.SelectedItems.Add(row);
            }
        }
        finally
        {
            _updating = false;
        }
    }

    private void LayerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || _canvas == null) return;
        // The canvas then raises SelectionChanged, and SyncSelection writes back under _updating,
        // so this handler does not run again.
        _canvas.Select(LayerList.SelectedItems.Cast<LayerRow>().Select(r => r.Element));
    }

    // ---- drag to reorder ----------------------------------------------------------------------

    /// Arms a drag from the row's text - not from its visibility and lock toggles, which a drag of a pixel or
    /// two would otherwise steal a click from.
    private void LayerList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Armed only when the press lands on a row and not on one of its toggles.
        _dragArmed = !IsOverToggle(e.OriginalSource as DependencyObject) && ItemUnder(e.OriginalSource as DependencyObject) != null;
        _dragStart = e.GetPosition(LayerList);
    }

    private void LayerList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragArmed || e.LeftButton != MouseButtonState.Pressed || _canvas == null) return;

        var position = e.GetPosition(LayerList);
        // Still a click while the pointer stays within the system drag distance on both axes.
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // Disarmed so that one press starts at most one drag.
        _dragArmed = false;

        // Drags the whole selection when the row under the pointer is part of it, otherwise that row alone.
        var pressed = (ItemUnder(e.OriginalSource as DependencyObject))?.DataContext as LayerRow;
        if (pressed == null) return;
        // Selecting the pressed row here also selects its element on the canvas, through
        // LayerList_SelectionChanged.
        if (!LayerList.SelectedItems.Contains(pressed))
        {
            LayerList.SelectedItems.Clear();
            LayerList.SelectedItems.Add(pressed);
        }

        // The payload is only a marker; the rows moved are the list's selection. DoDragDrop
        // returns when the drag is over, so any mark left behind is cleared afterwards.
        DragDrop.DoDragDrop(LayerList, new DataObject(DragFormat, true), DragDropEffects.Move);
        ClearDropMark();
    }

    private void LayerList_DragOver(object sender, DragEventArgs e)
    {
        // Refused and handled up front, so each early return below rejects the drop.
        e.Effects = DragDropEffects.None;
        e.Handled = true;
        if (!e.Data.GetDataPresent(DragFormat)) return;

        var item = ItemUnder(e.OriginalSource as DependencyObject);
        var target = (item?.DataContext as LayerRow);
        // A row that is itself being dragged cannot be a drop target.
        if (target == null || LayerList.SelectedItems.Contains(target))
        {
            ClearDropMark();
            return;
        }

        e.Effects = DragDropEffects.Move;
        ClearDropMark();
        _dropMarked = item;

        // A line along the row's top edge when the drop would land above the row, along the bottom edge below.
        if (item!.Template.FindName("Row", item) is Border border)
        {
            border.BorderBrush = (Brush)Application.Current.FindResource("App.Accent");
            border.BorderThickness = IsUpperHalf(item, e)
                ? new Thickness(0, 2, 0, 0)
                : new Thickness(0, 0, 0, 2);
        }
    }

    private void LayerList_DragLeave(object sender, DragEventArgs e) => ClearDropMark();

    private void LayerList_Drop(object sender, DragEventArgs e)
    {
        ClearDropMark();
        if (_canvas == null || !e.Data.GetDataPresent(DragFormat)) return;

        var item = ItemUnder(e.OriginalSource as DependencyObject);
        var target = (item?.DataContext as LayerRow);
        if (target == null) return;

        _canvas.MoveElementsRelativeTo(
            LayerList.SelectedItems.Cast<LayerRow>().Select(r => r.Element).ToList(),
            target.Element,
            IsUpperHalf(item!, e));
        e.Handled = true;
    }

    private static bool IsUpperHalf(ListBoxItem item, DragEventArgs e)
        => e.GetPosition(item).Y < item.ActualHeight / 2;

    private void ClearDropMark()
    {
        if (_dropMarked?.Template.FindName("Row", _dropMarked) is Border border)
        {
            border.BorderBrush = Brushes.Transparent;
            // Restores the template's transparent line and thickness.
            border.BorderThickness = new Thickness(0, 2, 0, 2);
        }
        _dropMarked = null;
    }

    private static ListBoxItem? ItemUnder(DependencyObject? source)
    {
        // Content inside text is not a Visual, so it is walked through the logical tree, as in IsOverToggle.
        while (source != null && source is not ListBoxItem)
            source = source is Visual || source is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        return source as ListBoxItem;
    }

    /// Walks up from the pressed element to its row, looking for a toggle on the way - through the logical tree
    /// where an element is not part of the visual one.
    private static bool IsOverToggle(DependencyObject? source)
    {
        while (source != null && source is not ListBoxItem)
        {
            if (source is System.Windows.Controls.Primitives.ToggleButton) return true;
            // VisualTreeHelper.GetParent takes only a Visual or Visual3D, so other elements, such
            // as content inside text, are walked through the logical tree.
            source = source is Visual || source is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    private void OnRowChanged()
    {
        // Toggle writes that arrive while the rows are being built are not recorded as changes.
        if (_updating || _canvas == null) return;
        // Redrawn first, then committed as one undoable change.
        _canvas.Refresh();
        _canvas.Commit();
    }

    private sealed class LayerRow : INotifyPropertyChanged
    {
        private readonly Action _changed;

        public ShowroomElement Element { get; }

        public LayerRow(ShowroomElement element, Action changed)
        {
            Element = element;
            _changed = changed;
        }

        public string Name => string.IsNullOrWhiteSpace(Element.Name) ? Kind : Element.Name;

        /// The kind of element, shown when it has no name of its own; an element type not listed here is
        /// "Element".
        public string Kind => Element switch
        {
            RectElement => "Rectangle",
            PathElement => "Symbol",
            EllipseElement => "Ellipse",
            PolygonElement p => p.Kind,
            QrElement => "QR code",
            LineElement => "Line",
            TextElement => "Text",
            ImageElement => "Image",
            _ => "Element"
        };

        public bool Visible
        {
            get => Element.Visible;
            set
            {
                // Writing the value it already has commits nothing, so a binding that echoes a
                // value adds no undo step.
                if (Element.Visible == value) return;
                Element.Visible = value;
                _changed();
            }
        }

        public bool Locked
        {
            get => Element.Locked;
            set
            {
                if (Element.Locked == value) return;
                Element.Locked = value;
                _changed();
            }
        }

        // The row never changes in place other than through Visible and Locked, which push changes out rather
        // than raising events in, so there is nothing to subscribe to.
        public event PropertyChangedEventHandler? PropertyChanged
        {
            add { }
            remove { }
        }
    }
}
