using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BRIREREL.Controls;

/// <summary>
/// A button showing a swatch of the chosen colour. Clicking it opens a palette with a hex box
/// (Enter applies what ColorConverter reads: "#RRGGBB", "#AARRGGBB" or a colour name).
/// </summary>
public class ColorPickerButton : Button
{
    private static readonly string[] Palette =
    {
        "#000000", "#FFFFFF", "#808080", "#C0C0C0", "#FF0000", "#800000", "#FFA500", "#FFD700",
        "#FFFF00", "#008000", "#00FF00", "#008080", "#0000FF", "#000080", "#800080", "#FF00FF"
    };

    private readonly Border _swatch = new() { Width = 40, Height = 16, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = Brushes.Black };
    private readonly Popup _popup = new() { Placement = PlacementMode.Bottom, StaysOpen = false };
    private string _hex = "#000000";

    /// <summary>Raised with the new value whenever it really changes, by the user or from code.</summary>
    public event EventHandler<string>? ColourChanged;

    /// <summary>
    /// Kept as written. Null, an unreadable colour or the same colour in another letter case is
    /// ignored, so the value is never null and callers that set it from their own handler do not
    /// loop.
    /// </summary>
    public string SelectedColorHex
    {
        get => _hex;
        set
        {
            if (value == null || string.Equals(value, _hex, StringComparison.OrdinalIgnoreCase)) return;
            Color colour;
            try { colour = (Color)ColorConverter.ConvertFromString(value); }
            catch { return; }
            _hex = value;
            _swatch.Background = new SolidColorBrush(colour);
            ToolTip = value;
            ColourChanged?.Invoke(this, value);
        }
    }

    public ColorPickerButton()
    {
        Content = _swatch;
        ToolTip = _hex;
        HorizontalAlignment = HorizontalAlignment.Left;

        var swatches = new WrapPanel { Width = 8 * 24 };
        foreach (var hex in Palette)
        {
            var pick = new Button { Width = 20, Height = 20, Margin = new Thickness(2), ToolTip = hex,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)) };
            pick.Click += (_, _) => { SelectedColorHex = hex; _popup.IsOpen = false; };
            swatches.Children.Add(pick);
        }
        var hexBox = new TextBox { Margin = new Thickness(2, 6, 2, 2), ToolTip = "Type a colour and press Enter" };
        hexBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            SelectedColorHex = hexBox.Text.Trim();
            _popup.IsOpen = false;
        };
        _popup.Opened += (_, _) => hexBox.Text = _hex;
        _popup.Child = new Border
        {
            Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(4),
            Child = new StackPanel { Children = { swatches, hexBox } }
        };
        _popup.PlacementTarget = this;
    }

    protected override void OnClick()
    {
        base.OnClick();
        _popup.IsOpen = true;
    }
}
