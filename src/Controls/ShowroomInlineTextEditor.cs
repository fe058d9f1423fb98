using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRIREREL.Helpers;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Controls;

/// <summary>
/// Edits a text element's words in place on the canvas, in a <see cref="TextBox"/> laid over the element.
/// The box is built only when an edit begins and taken away the moment it ends; while it is showing, every
/// change goes straight into the element and the canvas is told, and the session is committed once at the end.
/// </summary>
public sealed class ShowroomInlineTextEditor
{
    /// PointsToDips maps a font's point size onto WPF's 96ths of an inch.
    private const double PointsToDips = 96.0 / 72.0;

    private readonly ShowroomCanvas _canvas;
    private readonly Canvas _layer;

    private TextBox? _box;
    private TextElement? _element;
    /// <summary>
    /// Set while Reposition writes to the box, so that OnTextChanged ignores any change raised
    /// meanwhile and does not call Reposition from inside itself.
    /// </summary>
    private bool _applying;
    /// The words the edit began with, so a session that changed nothing is not committed as an edit.
    private string _textAtStart = "";

    public ShowroomInlineTextEditor(ShowroomCanvas canvas, Canvas layer)
    {
        _canvas = canvas;
        _layer = layer;

        // Follows the view, because a zoom or a pan happens without the editor being involved.
        _canvas.ViewChanged += (_, _) => Reposition();
    }

    public bool IsEditing => _box != null;

    /// <summary>
    /// Starts editing <paramref name="element"/>. Returns whether it did: a locked or hidden element cannot be
    /// edited, nor can a mirrored block or an arc, because the box would show the unmirrored reading of a word
    /// the plate prints the other way round, and in a different place.
    /// </summary>
    public bool Begin(TextElement element)
    {
        // Finishes any session already open, including one on the same element, before the checks
        // below can refuse the new one.
        End();
        if (element.Locked || !element.Visible || element.MirrorX || element.MirrorY || element.IsArc) return false;

        _element = element;
        _textAtStart = element.Text;

        var box = new TextBox
        {
            Text = element.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            Background = Brushes.Transparent,
            CaretBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            SelectionBrush = new SolidColorBrush(Color.FromArgb(96, 37, 99, 235)),
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalContentAlignment = VerticalAlignment.Top,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        box.TextChanged += OnTextChanged;
        box.PreviewKeyDown += OnKeyDown;
        // Clicking away from the box finishes the edit. End clears the fields before removing the
        // box, so this handler firing again during removal returns at once.
        box.LostKeyboardFocus += (_, _) => End();
        _box = box;
        _layer.Children.Add(box);
        // Cleared again in End, so the canvas only sees an editing element while a box is showing.
        _canvas.EditingElement = element;

        Reposition();

        // Focus has to arrive only once the box is realised, or the caret goes looking for a place to be.
        box.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // If the edit has ended, or another has begun, before this runs, the box is stale and
            // must not take focus.
            if (!ReferenceEquals(_box, box)) return;

            box.Focus();
            Keyboard.Focus(box);
            box.SelectAll();
        });
        return true;
    }

    /// <summary>
    /// Applies what there is to apply, drops the box and hands the element back to the canvas.
    /// </summary>
    public void End()
    {
        if (_box == null || _element == null) return;

        // The fields are cleared before the box is removed, because removal can raise
        // LostKeyboardFocus and re-enter End, which then stops at the null check.
        var box = _box;
        var element = _element;
        _box = null;
        _element = null;

        _layer.Children.Remove(box);
        _canvas.EditingElement = null;

        // Whitespace-only text is kept; only a completely empty text is deleted, and it is deleted
        // even if it began empty.
        if (string.IsNullOrEmpty(element.Text))
        {
            // An emptied text is removed, through the canvas's own deletion path.
            _canvas.Select(new[] { element });
            _canvas.DeleteSelection();
            return;
        }

        // Every keystroke already went into the element while editing; the session is committed once, and
        // only when the words differ from those it began with.
        if (element.Text != _textAtStart)
        {
            _canvas.Commit();
        }
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_applying || _element == null || _box == null) return;

        // Into the model at once, so that the element's size and the frame follow the typing.
        _element.Text = _box.Text;
        // Resized before Reposition, so the box takes the element's new width and height.
        ShowroomRenderer.AutoSizeText(_element);
        Reposition();

        _canvas.NotifyElementsChanged();
    }

    /// <summary>
    /// Ctrl+Enter finishes the edit, because with <c>AcceptsReturn</c> a plain Enter is a new line. Escape
    /// finishes it too and is consumed rather than reaching the canvas, which would otherwise take it for
    /// "deselect".
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        if (e.Key == Key.Escape || (e.Key == Key.Enter && ctrl))
        {
            // Marked handled before End removes the box, so the key goes no further.
            e.Handled = true;
            End();
            // The box that held focus is gone, so focus goes back to the canvas.
            _canvas.Focus();
        }
    }

    /// <summary>
    /// Puts the box exactly over the text it is editing, in the text's own face and size and at the size the
    /// canvas draws it at - which is what keeps the box and the bitmap registered.
    /// </summary>
    public void Reposition()
    {
        if (_box == null || _element == null) return;

        var element = _element;
        double unitsPerMm = _canvas.CanvasUnitsPerMm;
        // The em size on screen: 12 pt at zoom 1 is 12 × 96 / 72 = 16; at zoom 2 it is 32.
        double pem = element.FontSizePt * PointsToDips * _canvas.Zoom;
        Point origin = _canvas.PlateToCanvas(new Point(element.X, element.Y));

        _applying = true;
        try
        {
            // Moved out by the 1-unit border and widened by 2, so the text area inside the border
            // lies over the element. A 50 mm width at 4 units per mm gives 200 + 2 = 202.
            Canvas.SetLeft(_box, origin.X - 1);
            Canvas.SetTop(_box, origin.Y - 1);
            _box.Width = Math.Max(1, element.Width * unitsPerMm) + 2;
            _box.Height = Math.Max(1, element.Height * unitsPerMm) + 2;

            _box.FontFamily = ShowroomFontCatalog.Resolve(element.FontName);
            _box.FontSize = Math.Max(1, pem);
            _box.FontWeight = element.Bold ? FontWeights.Bold : FontWeights.Normal;
            _box.FontStyle = element.Italic ? FontStyles.Italic : FontStyles.Normal;
            _box.TextDecorations = element.Underline ? TextDecorations.Underline : null;
            _box.Foreground = ColourHelper.ToMediaBrush(element.Colour);
            // Kept at least 0.1, so a nearly invisible element still shows the words being typed.
            _box.Opacity = Math.Clamp(element.Opacity, 0.1, 1);
            _box.TextAlignment = element.Alignment switch
            {
                "Center" => TextAlignment.Center,
                "Right" => TextAlignment.Right,
                _ => TextAlignment.Left
            };

            // The block's line gap, as a multiple of the size; left unset unless it differs from 1.
            if (Math.Abs(element.LineSpacing - 1) > 0.001 && element.LineSpacing > 0)
            {
                _box.SetValue(TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight);
                // A line height of pem × spacing, for example 16 × 1.5 = 24.
                _box.SetValue(TextBlock.LineHeightProperty, pem * element.LineSpacing);
            }
            else
            {
                _box.ClearValue(TextBlock.LineStackingStrategyProperty);
                _box.ClearValue(TextBlock.LineHeightProperty);
            }

            // The box rotates about its centre, set by RenderTransformOrigin in Begin.
            _box.RenderTransform = Math.Abs(element.RotationDeg) > 0.0001
                ? new RotateTransform(element.RotationDeg)
                : Transform.Identity;
        }
        finally
        {
            _applying = false;
        }
    }
}
