using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRIREREL.Helpers;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Controls;

/// <summary>The Showroom properties panel: the design's settings when nothing is selected,
/// the selection's geometry when something is, and the text, shape, QR, image and effect
/// settings that apply to the selected elements.
///
/// It edits the same objects the canvas does, and every change is committed through the
/// canvas, which keeps the document's undo states.</summary>
public partial class ShowroomPropertiesPanel : UserControl
{
    private ShowroomCanvas? _canvas;
    private bool _updating;   // true while the fields are being filled from the model

    /// <summary>Commits from several things in a row collapse into one undo state; the timer
    /// outlasts a burst of changes, then the canvas snapshots once.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _commitTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(500),
    };
    private bool _textDirty;   // text boxes make a snapshot when editing ends, not per keystroke
    private bool _qrTextDirty;     // the same rule for the QR payload textbox

    public ShowroomPropertiesPanel()
    {
        // Must run first: the field setup below subscribes to the named boxes it creates.
        InitializeComponent();

        AddField(XBox, e => e.X, (e, v) => e.X = Math.Clamp(v, -10000, 10000));
        AddField(YBox, e => e.Y, (e, v) => e.Y = Math.Clamp(v, -10000, 10000));
        // MinSize lets a line reach zero width, so a vertical line stays valid; other elements
        // stay at least 0.5.
        AddField(WidthBox, e => e.Width, (e, v) => e.Width = Math.Clamp(v, MinSize(e), 5000));
        // A text element's height follows its content, so the height box edits only the
        // other elements.
        AddField(HeightBox,
                 e => e is TextElement ? null : e.Height,
                 (e, v) => e.Height = Math.Clamp(v, MinSize(e), 5000));
        // Rotation goes through ShowroomGeometry.NormaliseAngle instead of a clamp, so any typed
        // angle is accepted.
        AddField(RotationBox, e => e.RotationDeg,
                 (e, v) => e.RotationDeg = ShowroomGeometry.NormaliseAngle(v));
        // Stored as 0..1 and shown as a percentage. A stored 0.35 shows "35"; typing 140 stores 1.
        AddField(OpacityBox, e => e.Opacity * 100, (e, v) => e.Opacity = Math.Clamp(v, 0, 100) / 100);

        // Shape outline width and a rectangle's corner radius.
        AddField(StrokeWidthBox, e => (e as ShapeElement)?.StrokeWidthMm,
                 (e, v) => { if (e is ShapeElement s) s.StrokeWidthMm = Math.Clamp(v, 0, 1000); });
        AddField(CornerRadiusBox, e => (e as RectElement)?.CornerRadiusMm,
                 (e, v) => { if (e is RectElement r) r.CornerRadiusMm = Math.Clamp(v, 0, 5000); });

        // Image crop, in percent of each side.
        AddField(CropLeftBox, e => (e as ImageElement)?.CropLeft * 100,
                 (e, v) =>
                 {
                     if (e is ImageElement im)
                         ShowroomCrop.Apply(im, v / 100, im.CropTop, im.CropRight, im.CropBottom);
                 });
        AddField(CropTopBox, e => (e as ImageElement)?.CropTop * 100,
                 (e, v) =>
                 {
                     if (e is ImageElement im)
                         ShowroomCrop.Apply(im, im.CropLeft, v / 100, im.CropRight, im.CropBottom);
                 });
        AddField(CropRightBox, e => (e as ImageElement)?.CropRight * 100,
                 (e, v) =>
                 {
                     if (e is ImageElement im)
                         ShowroomCrop.Apply(im, im.CropLeft, im.CropTop, v / 100, im.CropBottom);
                 });
        AddField(CropBottomBox, e => (e as ImageElement)?.CropBottom * 100,
                 (e, v) =>
                 {
                     if (e is ImageElement im)
                         ShowroomCrop.Apply(im, im.CropLeft, im.CropTop, im.CropRight, v / 100);
                 });

        // Regular-polygon panel: the side count, and (stars) the hollow.
        AddField(SidesBox, e => (e as PolygonElement)?.Sides,
                 (e, v) => { if (e is PolygonElement p) p.Sides = (int)Math.Clamp(Math.Round(v), 3, 24); });
        // Clamped to 0.1..0.95, so a typed 0 gives 0.1 and a typed 1 gives 0.95.
        AddField(InnerRatioBox, e => (e as PolygonElement)?.InnerRatio,
                 (e, v) => { if (e is PolygonElement p) p.InnerRatio = Math.Clamp(v, 0.1, 0.95); });

        // Image adjustments: brightness, contrast and saturation in -100..100, tint in percent.
        AddField(BrightnessBox, e => (e as ImageElement)?.Brightness,
                 (e, v) => { if (e is ImageElement im) im.Brightness = Math.Clamp(v, -100, 100); });
        AddField(ContrastBox, e => (e as ImageElement)?.Contrast,
                 (e, v) => { if (e is ImageElement im) im.Contrast = Math.Clamp(v, -100, 100); });
        AddField(SaturationBox, e => (e as ImageElement)?.Saturation,
                 (e, v) => { if (e is ImageElement im) im.Saturation = Math.Clamp(v, -100, 100); });
        AddField(TintAmountBox, e => (e as ImageElement)?.TintAmount,
                 (e, v) => { if (e is ImageElement im) im.TintAmount = Math.Clamp(v, 0, 100); });

        AddField(MaskRadiusBox, e => (e as ImageElement)?.MaskRadiusMm,
                 (e, v) => { if (e is ImageElement im) im.MaskRadiusMm = Math.Clamp(v, 0, 5000); });

        // Text formatting: size, line spacing, arc and outline width.
        AddField(FontSizeBox, e => (e as TextElement)?.FontSizePt,
                 (e, v) => { if (e is TextElement t) t.FontSizePt = Math.Clamp(v, 1, 2000); });
        AddField(LineSpacingBox, e => (e as TextElement)?.LineSpacing,
                 (e, v) => { if (e is TextElement t) t.LineSpacing = Math.Clamp(v, 0.5, 5); });
        AddField(ArcBox, e => (e as TextElement)?.ArcDegrees,
                 (e, v) => { if (e is TextElement t) t.ArcDegrees = Math.Clamp(v, -360, 360); });
        AddField(OutlineWidthBox, e => (e as TextElement)?.OutlineWidthMm, (e, v) =>
        {
            if (e is not TextElement t) return;
            t.OutlineWidthMm = Math.Clamp(v, 0, 50);
            // Widening an outline that has no colour gives it the picker's colour, so the
            // change shows.
            if (t.OutlineWidthMm > 0 && string.IsNullOrWhiteSpace(t.OutlineColour))
                t.OutlineColour = OutlinePicker.SelectedColorHex;
        });
        // Read is null for elements without a gradient, so only elements that already have one
        // take the typed angle.
        AddField(GradientAngleBox, e => GradientOf(e)?.AngleDeg,
                 (e, v) => { if (GradientOf(e) is { } g) g.AngleDeg = Math.Clamp(v, -360, 360); });
        // Shadow offset and blur, for shapes and text.
        AddField(ShadowXBox, e => HasEffects(e) ? e.ShadowOffsetXMm : null,
                 (e, v) => e.ShadowOffsetXMm = Math.Clamp(v, -200, 200));
        // No type check in the setter: ApplyField writes only elements whose Read is non-null, and
        // Read is null unless HasEffects holds.
        AddField(ShadowYBox, e => HasEffects(e) ? e.ShadowOffsetYMm : null,
                 (e, v) => e.ShadowOffsetYMm = Math.Clamp(v, -200, 200));
        AddField(ShadowBlurBox, e => HasEffects(e) ? e.ShadowBlurMm : null,
                 (e, v) => e.ShadowBlurMm = Math.Clamp(v, 0, 50));

        // Design size: applied when the box loses focus or Enter is pressed (one undo state
        // per edit, not per keystroke).
        foreach (var box in new[] { DesignWidthBox, DesignHeightBox })
        {
            box.LostFocus += (_, _) => ApplyDesignSize();
            box.KeyDown += CommitOnEnter_KeyDown;
        }

        // The font picker lists the catalogue's family names.
        FontBox.ItemsSource = ShowroomFontCatalog.PickerNames();
        // Stopping first makes the timer fire once per burst instead of every 500 ms.
        _commitTimer.Tick += (_, _) =>
        {
            _commitTimer.Stop();
            _canvas?.Commit();
        };
    }

    /// <summary>Enter in a single-line box commits it by handing focus back to the canvas.</summary>
    private void CommitOnEnter_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in a multi-line box (QR content, text content) is left to insert a new line.
        if (e.Key != System.Windows.Input.Key.Enter)
            return;
        if (sender is TextBox { AcceptsReturn: false })
        {
            // Moving focus raises the box's LostFocus, which applies and commits the value.
            // Handled stops Enter going any further.
            _canvas?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// A horizontal or vertical line has one zero dimension, so only lines may reach zero.
    /// </summary>
    private static double MinSize(ShowroomElement e) => e is LineElement ? 0 : 0.5;

    private void AddField(TextBox box, Func<ShowroomElement, double?> read,
                          Action<ShowroomElement, double> write)
    {
        // _fields is an instance initializer, so it exists before the constructor body runs, even
        // though it is declared further down.
        var field = new Field(box, read, write);
        _fields.Add(field);
        box.LostFocus += (_, _) => ApplyField(field);
        box.KeyDown += CommitOnEnter_KeyDown;
    }

    /// <summary>Connects the panel to the canvas it edits and reloads on every change there.</summary>
    public void Attach(ShowroomCanvas canvas)
    {
        _canvas = canvas;
        canvas.SelectionChanged += (_, _) => Reload();
        canvas.DocumentChanged += (_, _) => Reload();
        // Reloading on ElementsChanging keeps the boxes in step with elements the canvas is still
        // changing.
        canvas.ElementsChanging += (_, _) => Reload();
        // Entering or leaving crop mode changes the Crop button's label.
        canvas.CropModeChanged += (_, _) => Reload();
        Reload();
    }

    /// <summary>Puts the caret in the text content box, with its text selected, when the text
    /// section is showing.</summary>
    public void FocusTextEditor()
    {
        // Does nothing when no text element is selected, since the box is hidden.
        if (TextSection.Visibility != Visibility.Visible) return;
        TextContentBox.Focus();
        TextContentBox.SelectAll();
    }

    /// <summary>Fills the sections from the selection, showing only what applies.</summary>
    private void Reload()
    {
        // Setting a control's value raises its SelectionChanged, TextChanged, Click or
        // ColourChanged handler. The handlers return early while this flag is set, so filling the
        // panel writes nothing back and makes no undo state. The finally block clears it on the
        // early returns too.
        _updating = true;
        try
        {
            var doc = _canvas?.Document;
            if (_canvas == null || doc == null)
            {
                DesignSection.Visibility = ElementSection.Visibility = ShapeSection.Visibility =
                    TextSection.Visibility = EffectsSection.Visibility = Visibility.Collapsed;
                return;
            }

            var selection = _canvas.SelectedElements;
            var single = selection.Count == 1;
            DesignSection.Visibility = selection.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ElementSection.Visibility = selection.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            if (selection.Count == 0)
            {
                ShapeSection.Visibility = TextSection.Visibility = EffectsSection.Visibility = Visibility.Collapsed;
                SetText(DesignNameBox, doc.Name);
                // Sizes in the same current-culture format the other boxes use.
                SetText(DesignWidthBox, Format(doc.WidthMm));
                SetText(DesignHeightBox, Format(doc.HeightMm));
                DesignBackgroundPicker.SelectedColorHex = ValidHex(doc.BackgroundColour, "#FFFFFF");
                return;
            }

            // A multiple selection shows a count instead of a type. Name and geometry are
            // single-selection only.
            ElementHeader.Text = single ? TypeLabel(selection[0]) : $"{selection.Count} elements";
            NameLabel.Visibility = NameBox.Visibility =
                GeometryGrid.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
            if (single)
                SetText(NameBox, selection[0].Name);

            // Geometry boxes show the common value of the selection, blank when it differs.
            foreach (var field in _fields)
            {
                var values = selection.Select(field.Read).Where(v => v.HasValue)
                                       .Select(v => v!.Value).ToList();
                // Values within 1e-6 count as equal, so 10 and 10.0000001 show as "10". Elements
                // without the property are dropped above. A text and a rectangle together
                // therefore show the rectangle's corner radius, not a blank.
                var common = values.Count > 0 && values.All(v => Math.Abs(v - values[0]) < 1e-6);
                SetText(field.Box, common ? Format(values[0]) : "");
                // With no selected element having the property, the box is disabled rather than
                // left editable with nothing to write to.
                field.Box.IsEnabled = values.Count > 0;
            }
            // Checked only when every element is mirrored, so a mixed selection shows unchecked,
            // and one click mirrors them all.
            MirrorXCheck.IsChecked = selection.All(e => e.MirrorX);
            MirrorYCheck.IsChecked = selection.All(e => e.MirrorY);

            ReloadQr(selection.OfType<QrElement>().ToList());
            ReloadImages(selection.OfType<ImageElement>().ToList());
            ReloadShapes(selection.OfType<ShapeElement>().ToList(), selection);
            ReloadText(selection.OfType<TextElement>().ToList());
            // The field loop above enables each box when any selected element has a value, and the
            // section reloads below run afterwards. ReloadImages, ReloadEffects and the shadow
            // settings therefore decide the final IsEnabled of the mask radius, gradient angle and
            // shadow boxes. Moving these calls before the loop would undo those rules.
            ReloadEffects(selection);
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>The QR payload box and what the code needs to scan: the text, the two colours
    /// (the light one can be "none" — a transparent code), the quiet zone, error correction.
    /// Typing re-renders live and only snapshots when the box loses focus.</summary>
    private void ReloadQr(List<QrElement> codes)
    {
        QrSection.Visibility = codes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (codes.Count == 0) return;
        var first = codes[0];
        // Codes with different content show a blank box. Typing then gives every selected code the
        // typed content.
        SetText(QrTextBox, codes.All(c => c.Text == first.Text) ? first.Text : "");
        QrDarkPicker.SelectedColorHex = ValidHex(first.DarkColour, "#000000");
        // "None" is checked only when no selected code has a light colour.
        QrLightNoneCheck.IsChecked = codes.All(c => string.IsNullOrEmpty(c.LightColour));
        // The picker shows the first light colour found, or white, so unticking None restores a
        // visible colour.
        QrLightPicker.SelectedColorHex = ValidHex(
            codes.Select(c => c.LightColour).FirstOrDefault(l => !string.IsNullOrEmpty(l)) ?? "",
            "#FFFFFF");
        QrQuietCheck.IsChecked = codes.All(c => c.QuietZone);
        // A stored level that matches no tag shows the second item, Medium.
        QrEccBox.SelectedItem = QrEccBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == first.ErrorCorrection)
            ?? QrEccBox.Items[1];
        // A null module grid means the content does not fit at that level, and one such code is
        // enough to show the warning.
        QrWarning.Visibility = codes.Any(c => ShowroomRenderer.QrModules(c) == null)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChangeQr(Action<QrElement> change, bool commitNow = true)
    {
        // This guard also covers the ECC handler, which does not check _updating
        // itself. Without it, setting QrEccBox.SelectedItem in ReloadQr would write the level
        // back and commit.
        if (_updating || _canvas == null) return;
        foreach (var code in _canvas.SelectedElements.OfType<QrElement>())
            change(code);
        // Rechecked after every change, so the warning follows each keystroke.
        QrWarning.Visibility = _canvas.SelectedElements.OfType<QrElement>()
            .Any(c => ShowroomRenderer.QrModules(c) == null)
            ? Visibility.Visible : Visibility.Collapsed;
        _canvas.Refresh();
        if (commitNow) _canvas.Commit();
    }

    private void QrText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        ChangeQr(c => c.Text = QrTextBox.Text, commitNow: false);
        _qrTextDirty = true;
    }

    private void QrText_LostFocus(object sender, RoutedEventArgs e)
    {
        // Only a box whose text changed since the last commit makes an undo state on leaving it.
        if (!_qrTextDirty) return;
        _qrTextDirty = false;
        _canvas?.Commit();
    }

    private void QrDark_ColourChanged(object sender, string hex)
    {
        if (_updating) return;
        ChangeQr(c => c.DarkColour = hex, commitNow: false);
        ScheduleCommit();
    }

    private void QrLight_ColourChanged(object sender, string hex)
    {
        if (_updating) return;
        // Unticking None here keeps the checkbox in step with the light colour just written.
        QrLightNoneCheck.IsChecked = false;      // picking a colour means you want one
        ChangeQr(c => c.LightColour = hex, commitNow: false);
        ScheduleCommit();
    }

    /// <summary>
    /// A checked None stores a null light colour, meaning transparent. Unchecking restores the
    /// picker's colour.
    /// </summary>
    private void QrLightNone_Click(object sender, RoutedEventArgs e) =>
        ChangeQr(c => c.LightColour = QrLightNoneCheck.IsChecked == true ? null
                                                                         : QrLightPicker.SelectedColorHex);

    private void QrQuiet_Click(object sender, RoutedEventArgs e) =>
        ChangeQr(c => c.QuietZone = QrQuietCheck.IsChecked == true);

    private void QrEcc_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (QrEccBox.SelectedItem is ComboBoxItem { Tag: string level })
            ChangeQr(c => c.ErrorCorrection = level);
    }

    /// <summary>The Image section: the crop buttons, the adjustments' reset, the tint colour
    /// and the mask.</summary>
    private void ReloadImages(List<ImageElement> images)
    {
        ImageSection.Visibility = images.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (images.Count == 0) return;
        CropButton.IsEnabled = _canvas?.CanCrop == true;
        CropButton.Content = _canvas?.IsCropping == true ? "Done cropping" : "Crop...";
        // Reset crop is enabled only when some image has a non-zero crop on any side.
        ResetCropButton.IsEnabled = images.Any(i =>
            i.CropLeft + i.CropTop + i.CropRight + i.CropBottom > 0);
        // The adjustments' Reset is enabled once any image strays from neutral.
        ResetAdjustButton.IsEnabled = images.Any(i => !ImageAdjustments.Of(i).IsNeutral);
        // The tint picker shows the first image that has a tint colour, otherwise black.
        var firstImage = images.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.TintColour));
        TintPicker.SelectedColorHex = ValidHex(firstImage?.TintColour, "#000000");
        // The mask box shows the first image's mask.
        var mask = images[0].Mask;
        // A stored mask that matches no tag shows "None".
        MaskBox.SelectedItem = MaskBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (string)item.Tag == mask) ?? MaskBox.Items[0];
        // Overrides the field loop's enabling: the radius is editable only when some image uses
        // the rounded mask.
        MaskRadiusBox.IsEnabled = images.Any(i => i.Mask == "RoundedRectangle");
    }

    /// <summary>The Shape section — shapes, lines and polygons alike; each row shows only
    /// where it applies.</summary>
    private void ReloadShapes(List<ShapeElement> shapes, IReadOnlyList<ShowroomElement> selection)
    {
        ShapeSection.Visibility = shapes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (shapes.Count == 0) return;
        // Lines have no fill, so the row is hidden when only lines are selected.
        FillRow.Visibility = shapes.Any(s => s is not LineElement)
            ? Visibility.Visible : Visibility.Collapsed;
        CornerRow.Visibility = selection.Any(e => e is RectElement)
            ? Visibility.Visible : Visibility.Collapsed;
        // Sides apply to polygons and stars only; the inner ratio applies only to stars.
        SidesRow.Visibility = selection.Any(e => e is PolygonElement { Kind: "Polygon" or "Star" })
            ? Visibility.Visible : Visibility.Collapsed;
        InnerRow.Visibility = selection.Any(e => e is PolygonElement { Kind: "Star" })
            ? Visibility.Visible : Visibility.Collapsed;

        var filled = shapes.Where(s => s is not LineElement).ToList();
        // The checkbox is checked only when every non-line shape has no fill.
        FillNoneCheck.IsChecked = filled.All(s => string.IsNullOrEmpty(s.Fill));
        var fill = filled.Select(s => s.Fill).FirstOrDefault(f => !string.IsNullOrEmpty(f));
        // With no fill anywhere, the picker keeps its last colour, and unticking None uses it.
        if (fill != null)
            FillPicker.SelectedColorHex = ValidHex(fill, "#CBD5E1");

        StrokeNoneCheck.IsChecked = shapes.All(s => string.IsNullOrEmpty(s.Stroke));
        var stroke = shapes.Select(s => s.Stroke).FirstOrDefault(c => !string.IsNullOrEmpty(c));
        if (stroke != null)
            StrokePicker.SelectedColorHex = ValidHex(stroke, "#000000");
    }

    // ----- effects (text or shape element) ---------------------------------------------
    // Outline, gradient and shadow. A text element's outline strokes its glyphs; a shape's
    // is the ordinary Stroke above.

    private static bool HasEffects(ShowroomElement e) =>
        e is ShapeElement or TextElement;

    /// <summary>The gradient under an element — a shape's fill or a text's colour.</summary>
    private static ShowroomGradient? GradientOf(ShowroomElement e) =>
        e is ShapeElement shape ? shape.FillGradient
        : e is TextElement text ? text.FillGradient
        : null;

    private IEnumerable<ShowroomElement> EffectTargets() =>
        _canvas?.SelectedElements.Where(HasEffects) ?? Enumerable.Empty<ShowroomElement>();

    private void ReloadEffects(IReadOnlyList<ShowroomElement> selection)
    {
        var targets = selection.Where(HasEffects).ToList();
        EffectsSection.Visibility = targets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (targets.Count == 0) return;

        var texts = targets.OfType<TextElement>().ToList();
        ArcRow.Visibility = OutlineRow.Visibility = texts.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        OutlineNoneCheck.IsChecked = texts.All(t => string.IsNullOrWhiteSpace(t.OutlineColour));
        OutlinePicker.SelectedColorHex = ValidHex(
            texts.Select(t => t.OutlineColour).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)),
            "#FF0000");

        // Only elements that fill something take a gradient — lines do not.
        var gradientable = targets.Where(t => t is TextElement
            || (t is ShapeElement s && s is not LineElement && !string.IsNullOrWhiteSpace(s.Fill)))
            .ToList();
        GradientCheck.IsEnabled = gradientable.Count > 0;
        // Checked only when every gradientable element already has a gradient. Otherwise a click
        // adds one to all of them.
        var gradient = gradientable.Count > 0 && gradientable.All(t => GradientOf(t) != null);
        GradientCheck.IsChecked = gradient;
        // This runs after the field loop in Reload, so it overrides the angle box's enabling from
        // there.
        GradientPicker.IsEnabled = GradientKindBox.IsEnabled = GradientAngleBox.IsEnabled = gradient;
        var sample = gradientable.Select(GradientOf).FirstOrDefault(g => g != null);
        GradientPicker.SelectedColorHex = ValidHex(sample?.Colour2, "#000000");
        GradientKindBox.SelectedItem = GradientKindBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == (sample?.Kind ?? "Linear"))
            ?? GradientKindBox.Items[0];

        ShadowNoneCheck.IsChecked = targets.All(t => string.IsNullOrWhiteSpace(t.ShadowColour));
        ShadowPicker.SelectedColorHex = ValidHex(
            targets.Select(t => t.ShadowColour).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)),
            "#808080");
        // This overrides the field loop's enabling. With None checked, the offsets and blur cannot
        // be edited.
        ShadowYBox.IsEnabled = ShadowBlurBox.IsEnabled = ShadowXBox.IsEnabled =
            ShadowNoneCheck.IsChecked != true;
    }

    /// <summary>A change to every effect-capable selected element; text elements re-flow at
    /// once. A discrete change commits now, a continuous one schedules the commit.</summary>
    private void ChangeEffects(Action<ShowroomElement> change, bool commitNow = true)
    {
        // The gradient colour handler relies on this guard, since it has no _updating check of its
        // own.
        if (_updating || _canvas == null) return;
        foreach (var element in EffectTargets())
        {
            change(element);
            if (element is TextElement t) ShowroomRenderer.AutoSizeText(t);
        }
        _canvas.Refresh();
        if (commitNow) _canvas.Commit();
        else ScheduleCommit();
    }

    private void Outline_ColourChanged(object sender, string hex)
    {
        if (_updating) return;
        OutlineNoneCheck.IsChecked = false;       // picking a colour means you want one
        ChangeEffects(el =>
        {
            if (el is not TextElement t) return;
            t.OutlineColour = hex;
            // A colour given to a zero-width outline also gets width 1, so the change shows.
            if (t.OutlineWidthMm <= 0) t.OutlineWidthMm = 1;
        }, commitNow: false);
    }

    private void OutlineNone_Click(object sender, RoutedEventArgs e)
    {
        var none = OutlineNoneCheck.IsChecked == true;
        ChangeEffects(el =>
        {
            if (el is not TextElement t) return;
            t.OutlineColour = none ? null : OutlinePicker.SelectedColorHex;
            // The same width rule when None is unticked.
            if (!none && t.OutlineWidthMm <= 0) t.OutlineWidthMm = 1;
        });
    }

    private void Gradient_Click(object sender, RoutedEventArgs e)
    {
        var on = GradientCheck.IsChecked == true;
        // Read once before the loop, so every element gets the same colour.
        var second = GradientPicker.SelectedColorHex;
        ChangeEffects(el =>
        {
            // The gradient is built inside the lambda so each element gets its own instance. A
            // shared one would keep elements coupled after the selection changes. Turning the box
            // on replaces any gradient an element already had.
            var gradient = on ? new ShowroomGradient
            {
                Colour2 = second,
                Kind = SelectedGradientKind(),
            } : null;
            if (el is TextElement t) { t.FillGradient = gradient; return; }
            // The same filter as the gradientable list in ReloadEffects. Lines and unfilled shapes
            // never get a gradient.
            if (el is ShapeElement s && s is not LineElement && !string.IsNullOrWhiteSpace(s.Fill))
                s.FillGradient = gradient;
        });
    }

    private string SelectedGradientKind() =>
        (GradientKindBox.SelectedItem as ComboBoxItem)?.Tag as string
        ?? "Linear";

    private void GradientColour_ColourChanged(object sender, string hex) =>
        ChangeEffects(el =>
        {
            if (GradientOf(el) is { } g) g.Colour2 = hex;
        }, commitNow: false);

    private void GradientKind_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        var kind = SelectedGradientKind();
        ChangeEffects(el =>
        {
            if (GradientOf(el) is { } g) g.Kind = kind;
        });
    }

    private void Shadow_ColourChanged(object sender, string hex)
    {
        if (_updating) return;
        ShadowNoneCheck.IsChecked = false;
        ChangeEffects(el => el.ShadowColour = hex, commitNow: false);
        // A colour means a shadow now exists, so the offset and blur boxes open without waiting
        // for a reload.
        ShadowYBox.IsEnabled = ShadowBlurBox.IsEnabled = ShadowXBox.IsEnabled = true;
    }

    private void ShadowNone_Click(object sender, RoutedEventArgs e)
    {
        var none = ShadowNoneCheck.IsChecked == true;
        var colour = ShadowPicker.SelectedColorHex;
        // The colour is captured once, so every element gets the same shadow colour.
        ChangeEffects(el => el.ShadowColour = none ? null : colour);
        ShadowYBox.IsEnabled = ShadowBlurBox.IsEnabled = ShadowXBox.IsEnabled = !none;
    }

    private void ReloadText(List<TextElement> texts)
    {
        TextSection.Visibility = texts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (texts.Count == 0) return;
        var first = texts[0];
        // A mixed selection shows the first element's text, and typing writes it to all.
        SetText(TextContentBox, first.Text);
        // The match ignores case. A font missing from the catalogue leaves the box unselected, and
        // Font_SelectionChanged ignores that null.
        FontBox.SelectedItem = ((IEnumerable<string>)FontBox.ItemsSource)
            .FirstOrDefault(f => string.Equals(f, first.FontName, StringComparison.OrdinalIgnoreCase));
        BoldToggle.IsChecked = texts.All(t => t.Bold);
        ItalicToggle.IsChecked = texts.All(t => t.Italic);
        UnderlineToggle.IsChecked = texts.All(t => t.Underline);
        // Alignment is stored as the item's Content text, so anything other than "Center" or
        // "Right" shows Left.
        AlignBox.SelectedIndex = first.Alignment switch
        {
            "Center" => 1,
            "Right" => 2,
            _ => 0,
        };
        TextColourPicker.SelectedColorHex = ValidHex(first.Colour, "#000000");
    }

    private static string TypeLabel(ShowroomElement e) => e switch
    {
        RectElement => "Rectangle",
        PathElement => "Symbol",
        EllipseElement => "Ellipse",
        PolygonElement polygon => polygon.Kind,
        QrElement => "QR code",
        LineElement => "Line",
        TextElement => "Text",
        ImageElement => "Image",
        _ => "Element",
    };

    // ----- values and commits ---------------------------------------------------------

    /// <summary>A numeric box: how to read its value from an element and how to write it
    /// back. A typed value commits at once; continuous changes use
    /// <see cref="ScheduleCommit"/>.</summary>
    private sealed record Field(TextBox Box, Func<ShowroomElement, double?> Read,
                                Action<ShowroomElement, double> Write);

    private readonly List<Field> _fields = new();

    /// <summary>Sets a box's text only when it differs, so an unchanged box keeps its caret
    /// and selection.</summary>
    private static void SetText(TextBox box, string text)
    {
        if (box.Text != text)
            box.Text = text;
    }

    /// <summary>Parses in the user's own format first (the one the boxes' text is formatted
    /// in), then the invariant one as a fallback, so a user who writes "1,5" by habit is
    /// understood and one who writes "1.5" is too.</summary>
    internal static bool TryParse(string text, out double value) =>
        (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
         || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        && double.IsFinite(value);

    /// <summary>
    /// Two decimals at most, trailing zeros dropped: 12.345 shows as "12.35", 3.0 as "3", 0.5 as
    /// "0.5" (or "0,5" in a comma culture).
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>A fallback rather than a silent skip when the stored colour is unreadable.</summary>
    private static string ValidHex(string? hex, string fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(hex))
            {
                ColorConverter.ConvertFromString(hex);
                // ColorConverter also accepts named colours, so "Red" passes and is returned as
                // written.
                return hex!;
            }
        }
        catch (FormatException) { }
        return fallback;
    }

    private void ApplyField(Field field)
    {
        if (_updating || _canvas == null) return;
        // Only elements whose Read gives a value are written. A null Read marks "not applicable":
        // a text element's height, or a corner radius on a non-rectangle. In a mixed selection, a
        // typed value reaches only the elements that have the property.
        var elements = _canvas.SelectedElements.Where(e => field.Read(e) != null).ToList();
        if (elements.Count == 0) return;
        // Unreadable text reverts to the model's value, with no write.
        if (!TryParse(field.Box.Text, out var value))
        {
            Reload();           // put the displayed value back
            return;
        }
        // Compared within 1e-6, the same tolerance Reload uses to decide that values are common.
        if (elements.All(e => Math.Abs(field.Read(e)!.Value - value) < 1e-6))
            return;             // committing the same value moves nothing — no empty undo state
        foreach (var element in elements)
        {
            field.Write(element, value);
            // A text element's box follows its size.
            if (element is TextElement t) ShowroomRenderer.AutoSizeText(t);
        }
        _canvas.Refresh();
        _canvas.Commit();    // a discrete change (typed value): undo now, not on the next burst
    }

    /// <summary>Applies the typed design size, clamped to 10–5000 mm, as one undo state.</summary>
    private void ApplyDesignSize()
    {
        var doc = _canvas?.Document;
        if (_updating || _canvas == null || doc == null) return;
        // Both boxes are parsed together. If either is unreadable, both revert and nothing
        // changes.
        if (!TryParse(DesignWidthBox.Text, out var width) ||
            !TryParse(DesignHeightBox.Text, out var height))
        {
            Reload();           // put the displayed values back
            return;
        }
        // A typed 3 becomes 10 and a typed 9000 becomes 5000.
        width = Math.Clamp(width, 10, 5000);
        height = Math.Clamp(height, 10, 5000);
        if (Math.Abs(width - doc.WidthMm) < 1e-6 && Math.Abs(height - doc.HeightMm) < 1e-6)
            return;             // no empty undo state for re-committing the same size
        doc.WidthMm = width;
        doc.HeightMm = height;
        _canvas.InvalidateMeasure();   // the canvas re-measures at the new size
        _canvas.Commit();
    }

    private void DesignName_LostFocus(object sender, RoutedEventArgs e)
    {
        var doc = _canvas?.Document;
        if (_updating || _canvas == null || doc == null) return;
        // A blank name keeps the current one; anything else is trimmed, so "  Poster " becomes
        // "Poster".
        var name = string.IsNullOrWhiteSpace(DesignNameBox.Text) ? doc.Name : DesignNameBox.Text.Trim();
        // Puts the shown text back after a blank or whitespace-only entry.
        if (name == doc.Name) { SetText(DesignNameBox, doc.Name); return; }
        doc.Name = name;
        _canvas.Commit();
    }

    private void Name_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_updating || _canvas == null || _canvas.SelectedElements.Count != 1) return;
        var element = _canvas.SelectedElements[0];
        // Unlike the design name, this is taken verbatim, empty or whitespace included.
        if (NameBox.Text == element.Name) return;
        element.Name = NameBox.Text;
        _canvas.Commit();
    }

    private void DesignBackground_ColourChanged(object sender, string hex)
    {
        var doc = _canvas?.Document;
        if (_updating || _canvas == null || doc == null) return;
        // Picker drags arrive as bursts, so this schedules the commit instead of committing per
        // colour.
        doc.BackgroundColour = hex;
        _canvas.Refresh();
        ScheduleCommit();
    }

    /// <summary>Sets every selected element's mirroring from the two checkboxes' states, as
    /// one undo state.</summary>
    private void Mirror_Click(object sender, RoutedEventArgs e)
    {
        if (_updating || _canvas == null) return;
        foreach (var element in _canvas.SelectedElements)
        {
            // Both flags are written from both boxes to every element. Clicking one box in a mixed
            // selection therefore also makes the other axis uniform, following that box's
            // all-or-nothing state.
            element.MirrorX = MirrorXCheck.IsChecked == true;
            element.MirrorY = MirrorYCheck.IsChecked == true;
        }
        _canvas.Refresh();
        _canvas.Commit();
    }

    private void Crop_Click(object sender, RoutedEventArgs e)
    {
        if (_canvas == null) return;
        // The same button enters and leaves crop mode. Its label follows through the
        // CropModeChanged reload.
        if (_canvas.IsCropping) _canvas.EndCrop();
        else _canvas.BeginCrop();
        _canvas.Focus();    // the accelerators belong to the canvas
    }

    /// <summary>The Tint row's colour swatch: a colour picked while the tint amount is zero
    /// paints at 100% so the change shows at once.</summary>
    private void Tint_ColourChanged(object sender, string hex)
    {
        if (_updating || _canvas == null) return;
        foreach (var im in _canvas.SelectedElements.OfType<ImageElement>())
        {
            im.TintColour = hex;
            // A zero or negative amount becomes 100, so the picked tint shows at once.
            if (im.TintAmount <= 0) im.TintAmount = 100;
        }
        _canvas.Refresh();
        ScheduleCommit();
    }

    /// <summary>Back to the neutral image in one undo state: every adjustment zeroed and the
    /// tint colour removed.</summary>
    private void ResetAdjust_Click(object sender, RoutedEventArgs e)
    {
        if (_canvas == null) return;
        foreach (var im in _canvas.SelectedElements.OfType<ImageElement>())
        {
            // Zeroing TintAmount together with clearing the colour makes the image neutral in one
            // commit.
            im.Brightness = im.Contrast = im.Saturation = im.TintAmount = 0;
            im.TintColour = null;
        }
        _canvas.Refresh();
        _canvas.Commit();
        _canvas.Focus();
    }

    private void Mask_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || _canvas == null || MaskBox.SelectedItem is not ComboBoxItem item
            || item.Tag is not string mask)
            return;
        foreach (var im in _canvas.SelectedElements.OfType<ImageElement>())
        {
            im.Mask = mask;
            // A rounded mask without a radius gets a sensible one — 15% of the shorter
            // side — so choosing the mask shows a mask.
            if (mask == "RoundedRectangle" && im.MaskRadiusMm <= 0)
                im.MaskRadiusMm = Math.Min(im.Width, im.Height) * 0.15;
        }
        _canvas.Refresh();
        _canvas.Commit();
    }

    private void ResetCrop_Click(object sender, RoutedEventArgs e)
    {
        if (_canvas == null) return;
        _canvas.ResetCrop();
        _canvas.Focus();    // the accelerators belong to the canvas
    }

    // ----- shape and line formatting ----------------------------------------------------

    /// <summary>The selected shape-like elements a fill/stroke change applies to.</summary>
    private IEnumerable<ShapeElement> SelectedShapes() =>
        _canvas?.SelectedElements.OfType<ShapeElement>() ?? Enumerable.Empty<ShapeElement>();

    private void Fill_ColourChanged(object sender, string hex)
    {
        if (_updating || _canvas == null) return;
        // Lines are skipped: they have no fill, and the stroke handlers below do include them.
        foreach (var s in SelectedShapes().Where(s => s is not LineElement))
            s.Fill = hex;
        FillNoneCheck.IsChecked = false;     // picking a colour means you want one
        _canvas.Refresh();
        ScheduleCommit();
    }

    private void FillNone_Click(object sender, RoutedEventArgs e)
    {
        if (_canvas == null) return;
        // Unticking None restores the picker's colour. Ticking it stores null.
        var fill = FillNoneCheck.IsChecked == true ? null : FillPicker.SelectedColorHex;
        foreach (var s in SelectedShapes().Where(s => s is not LineElement))
            s.Fill = fill;
        _canvas.Refresh();
        _canvas.Commit();
    }

    private void Stroke_ColourChanged(object sender, string hex)
    {
        if (_updating || _canvas == null) return;
        foreach (var s in SelectedShapes())
            s.Stroke = hex;
        StrokeNoneCheck.IsChecked = false;
        _canvas.Refresh();
        ScheduleCommit();
    }

    private void StrokeNone_Click(object sender, RoutedEventArgs e)
    {
        if (_canvas == null) return;
        var stroke = StrokeNoneCheck.IsChecked == true ? null : StrokePicker.SelectedColorHex;
        foreach (var s in SelectedShapes())
            s.Stroke = stroke;
        _canvas.Refresh();
        _canvas.Commit();
    }

    /// <summary>The selected text elements a Text change applies to.</summary>
    private IEnumerable<TextElement> SelectedTexts() =>
        _canvas?.SelectedElements.OfType<TextElement>() ?? Enumerable.Empty<TextElement>();

    /// <summary>
    /// The font, style and alignment handlers have no _updating check of their own and rely on this
    /// one. For example, AlignBox.SelectedIndex set in ReloadText must not commit.
    /// </summary>
    private void ChangeTexts(Action<TextElement> change, bool commitNow = true)
    {
        if (_updating || _canvas == null) return;
        foreach (var t in SelectedTexts())
        {
            change(t);
            // A font or size change must reflow the text's box.
            ShowroomRenderer.AutoSizeText(t);
        }
        _canvas.Refresh();
        if (commitNow) _canvas.Commit();
    }

    private void TextContent_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        ChangeTexts(t => t.Text = TextContentBox.Text, commitNow: false);
        _textDirty = true;   // one snapshot when editing ends, not per keystroke
    }

    private void TextContent_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_textDirty) return;
        _textDirty = false;
        _canvas?.Commit();
    }

    private void Font_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FontBox.SelectedItem is not string family) return;
        ChangeTexts(t => t.FontName = family);
    }

    private void Bold_Click(object sender, RoutedEventArgs e) =>
        ChangeTexts(t => t.Bold = BoldToggle.IsChecked == true);

    private void Italic_Click(object sender, RoutedEventArgs e) =>
        ChangeTexts(t => t.Italic = ItalicToggle.IsChecked == true);

    private void Underline_Click(object sender, RoutedEventArgs e) =>
        ChangeTexts(t => t.Underline = UnderlineToggle.IsChecked == true);

    private void Align_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The item's Content text itself is stored as the alignment.
        if (AlignBox.SelectedItem is ComboBoxItem { Content: string a })
            ChangeTexts(t => t.Alignment = a);
    }

    private void TextColour_ColourChanged(object sender, string hex)
    {
        if (_updating || _canvas == null) return;
        foreach (var t in SelectedTexts())
            t.Colour = hex;
        _canvas.Refresh();
        ScheduleCommit();
    }

    /// <summary>A burst of changes becomes one undo state: every change restarts the timer,
    /// and the canvas snapshots when it settles.</summary>
    private void ScheduleCommit()
    {
        // Stop then Start restarts the full 500 ms, so the snapshot waits for the last change in a
        // burst.
        _commitTimer.Stop();
        _commitTimer.Start();
    }
}
