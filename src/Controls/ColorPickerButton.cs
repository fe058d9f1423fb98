// SCAFFOLD: replaced by issue 5's real control.
using System;
using System.Windows.Controls;

namespace BRIREREL.Controls;

public class ColorPickerButton : Button
{
    public string SelectedColorHex { get; set; } = "#000000";

    public event EventHandler<string>? ColourChanged;
}
