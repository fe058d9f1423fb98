/*
 * Lets the user pick a background colour as a hex string, either from a grid of clickable preset
 * swatches or with the default button, and shows each pick in a preview border. SelectedColor
 * starts from the caller's value and changes on every click. It therefore holds the latest pick
 * whether the window closes through Save or Cancel, and DialogResult true or false tells the
 * caller which one it was.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BRIREREL
{
    public partial class BackgroundColorDialog : Window
    {
        public string SelectedColor { get; private set; }

        public const string DefaultColor = "#F1F5F9";

        private static readonly string[] PresetColors = new[]
        {
            "#F1F5F9", "#E2E8F0", "#CBD5E1", "#FFFFFF", "#F8FAFC",
            "#FEF3C7", "#DBEAFE", "#D1FAE5", "#FCE7F3", "#EDE9FE",
            "#1E293B", "#334155", "#475569", "#64748B", "#94A3B8",
            "#000000", "#111827", "#1F2937", "#374151", "#4B5563"
        };

        public BackgroundColorDialog(string currentColor)
        {
            InitializeComponent();
            // A null current colour falls back to DefaultColor. InitializeComponent must run first
            // because UpdatePreview and PopulatePresets both touch controls created by the XAML.
            SelectedColor = currentColor ?? DefaultColor;
            UpdatePreview();
            PopulatePresets();
        }

        private void PopulatePresets()
        {
            foreach (var color in PresetColors)
            {
                var swatch = new Border
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 6, 6),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0")),
                    BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
                    Cursor = Cursors.Hand,
                    Tag = color
                };
                // Each swatch carries its hex string in Tag, so the handler reads the colour back
                // from the clicked border instead of converting its brush.
                swatch.MouseLeftButtonUp += (s, e) =>
                {
                    var border = (Border)s;
                    SelectedColor = (string)border.Tag;
                    UpdatePreview();
                };
                PresetColorsPanel.Children.Add(swatch);
            }
        }

        private void UpdatePreview()
        {
            // A string that ColorConverter cannot parse throws here and is ignored. The preview
            // keeps its previous background, while SelectedColor still holds the unparsed string.
            try
            {
                ColorPreviewBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(SelectedColor));
            }
            catch { }
        }

        private void Default_Click(object sender, RoutedEventArgs e)
        {
            SelectedColor = DefaultColor;
            UpdatePreview();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
