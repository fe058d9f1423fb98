/*
 * Lets the user choose a font family, size, bold and italic style and colour for either the dealer
 * name or the postcode of a registration plate, with a live preview and the measured printed
 * height of the preview text. When the window loads, it takes its starting values from the plate.
 * After that, every list, combo, checkbox and colour change goes through UpdatePreview or
 * ApplyColour, which copy the UI state into the public Selected* properties and raise
 * SettingsChanged. The height check draws the preview text into a 300 DPI GDI+ bitmap and scans it
 * for rows of ink, then flags heights under 3mm or over 10mm. Callers read the Selected*
 * properties after Apply closes the window with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using BRIREREL.Services;
using BRIREREL.Models;

namespace BRIREREL
{
    public partial class FontPickerWindow : Window
    {
        /// <summary>
        /// Printable font list from the helper. It stays null if loading throws, and then
        /// SelectFontFamily and the search handler return early.
        /// </summary>
        private List<FontFamily>? _allFontFamilies;
        /// <summary>
        /// Used only to supply the starting values; this window never writes back to the plate.
        /// </summary>
        private RegistrationPlate? _currentPlate;
        /// <summary>
        /// Chooses which set of plate properties, dealer name or postcode, supplies the starting
        /// values and the preview text.
        /// </summary>
        private bool _isForDealerName;

        /// <summary>
        /// Holds the Source name of the chosen FontFamily, such as "Arial". UpdatePreview changes
        /// it only while the list has a selected item.
        /// </summary>
        public string? SelectedFontFamily { get; private set; }
        /// <summary>
        /// Size in points. MeasurePhysicalHeightMm converts it to millimetres on that basis.
        /// </summary>
        public double SelectedFontSize { get; private set; }
        public bool SelectedFontBold { get; private set; }
        public bool SelectedFontItalic { get; private set; }

        /// <summary>
        /// Hex colour string. It starts as black and ApplyColour replaces it only with a string
        /// that ColorConverter accepts.
        /// </summary>
        public string SelectedColour { get; private set; } = "#000000";

        /// <summary>
        /// Raised on every preview refresh and colour change, including during loading, so one user
        /// action can produce more than one event.
        /// </summary>
        public event System.EventHandler? SettingsChanged;

        /// <summary>
        /// Both arguments are optional. With no plate the window starts from Arial, 14pt, black,
        /// with a sample dealer-name preview.
        /// </summary>
        public FontPickerWindow(RegistrationPlate? currentPlate = null, bool isForDealerName = true)
        {
            InitializeComponent();
            _currentPlate = currentPlate;
            _isForDealerName = isForDealerName;

            // Runs after InitializeComponent has created the named controls. Fonts must load first
            // because SelectFontFamily searches the loaded list.
            Loaded += (s, e) =>
            {
                LoadFontFamilies();
                InitializeWithCurrentSettings();
            };
        }

        private void LoadFontFamilies()
        {
            try
            {
                // Get only fonts that are likely to be printable (TrueType/OpenType)
                _allFontFamilies = Helpers.FontListHelper.GetPrintableFontFamilies();

                if (FontFamilyListView != null)
                {
                    FontFamilyListView.ItemsSource = _allFontFamilies;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error loading fonts: {ex.Message}");
            }
        }

        /// <summary>
        /// Each default is replaced field by field: an empty plate name or colour, or a size of
        /// zero or less, keeps the default, while bold and italic are always copied. For example, a
        /// plate with a font name but size 0 starts at that font and 14pt.
        /// </summary>
        private void InitializeWithCurrentSettings()
        {
            try
            {
                string fontFamily = "Arial";
                double fontSize = 14;
                bool fontBold = false;
                bool fontItalic = false;
                string fontColour = "#000000";
                string previewText = "Dealer Name Sample";

                // Load settings from the current plate if available
                if (_currentPlate != null)
                {
                    if (_isForDealerName)
                    {
                        if (!string.IsNullOrEmpty(_currentPlate.DealerNameFontName))
                            fontFamily = _currentPlate.DealerNameFontName;
                        if (_currentPlate.DealerNameFontSize > 0)
                            fontSize = _currentPlate.DealerNameFontSize;
                        fontBold = _currentPlate.DealerNameFontBold;
                        fontItalic = _currentPlate.DealerNameFontItalic;

                        if (!string.IsNullOrEmpty(_currentPlate.DealerNameColour))
                            fontColour = _currentPlate.DealerNameColour;

                        if (!string.IsNullOrEmpty(_currentPlate.DealerName))
                            previewText = _currentPlate.DealerName;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(_currentPlate.PostCodeFontName))
                            fontFamily = _currentPlate.PostCodeFontName;
                        if (!string.IsNullOrEmpty(_currentPlate.PostCodeColour))
                            fontColour = _currentPlate.PostCodeColour;
                        if (_currentPlate.PostCodeFontSize > 0)
                            fontSize = _currentPlate.PostCodeFontSize;
                        fontBold = _currentPlate.PostCodeFontBold;
                        fontItalic = _currentPlate.PostCodeFontItalic;

                        if (!string.IsNullOrEmpty(_currentPlate.Postcode))
                            previewText = _currentPlate.Postcode;
                    }
                }

                // These are set before any UI update, but UpdatePreview later overwrites them from
                // the controls.
                SelectedFontFamily = fontFamily;
                SelectedFontSize = fontSize;
                SelectedFontBold = fontBold;
                SelectedFontItalic = fontItalic;
                SelectedColour = fontColour;

                // Update UI checkboxes
                if (BoldCheckBox != null) BoldCheckBox.IsChecked = fontBold;
                // Both checkboxes must hold the plate values before SelectFontFamily runs, because
                // the UpdatePreview it calls copies the checkbox states into SelectedFontBold and
                // SelectedFontItalic.
                if (ItalicCheckBox != null) ItalicCheckBox.IsChecked = fontItalic;

                // Update preview text
                if (PreviewText != null)
                {
                    // This text is what the height check measures, so the actual dealer name or
                    // postcode affects the millimetres shown.
                    PreviewText.Text = previewText;
                }

                // Initialize colour UI
                ApplyColour(fontColour);

                // Update UI displays
                if (CurrentFontDisplay != null) CurrentFontDisplay.Text = fontFamily;
                // The UpdatePreview inside SelectFontFamily rewrites this display from whatever
                // the size combo holds at that moment. SelectFontSize runs last, so the plate's
                // size ends up in the combo and in SelectedFontSize.
                if (CurrentSizeDisplay != null) CurrentSizeDisplay.Text = fontSize.ToString();

                // Select the current font family in the list
                SelectFontFamily(fontFamily);

                // Select the current font size
                SelectFontSize(fontSize);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error initializing font picker: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches FontFamily.Source ignoring case. If the name is not in the printable list, the
        /// first entry is selected instead, so after UpdatePreview SelectedFontFamily becomes that
        /// entry's name rather than the requested one.
        /// </summary>
        private void SelectFontFamily(string fontFamilyName)
        {
            if (FontFamilyListView == null || _allFontFamilies == null || _allFontFamilies.Count == 0)
                return;

            try
            {
                var selectedFont = _allFontFamilies.FirstOrDefault(f =>
                    f.Source.Equals(fontFamilyName, System.StringComparison.OrdinalIgnoreCase));

                if (selectedFont != null)
                {
                    FontFamilyListView.SelectedItem = selectedFont;
                    FontFamilyListView.ScrollIntoView(selectedFont);
                }
                else
                {
                    // If not found, select the first font
                    FontFamilyListView.SelectedIndex = 0;
                }

                UpdatePreview();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error selecting font family: {ex.Message}");
            }
        }

        /// <summary>
        /// Items are compared as text, so 14 matches an item whose content is "14" and 14.5 matches
        /// only "14.5". A size with no matching item is typed into the combo's text instead, where
        /// UpdatePreview parses it.
        /// </summary>
        private void SelectFontSize(double fontSize)
        {
            if (FontSizeComboBox == null) return;

            try
            {
                // Find and select the font size in the combo box
                var selectedSize = FontSizeComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
                    i.Content.ToString() == fontSize.ToString());

                if (selectedSize != null)
                {
                    FontSizeComboBox.SelectedItem = selectedSize;
                }
                else
                {
                    // If not found, set the text directly
                    FontSizeComboBox.Text = fontSize.ToString();
                }
                // Set directly because UpdatePreview leaves SelectedFontSize unchanged when the
                // combo text does not parse.
                SelectedFontSize = fontSize;
                UpdatePreview();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error selecting font size: {ex.Message}");
            }
        }

        /// <summary>
        /// Filters by a case-insensitive substring of the family name, and blank search text
        /// restores the full list. If the selected family is not in the filtered list, the
        /// selection is cleared, and UpdatePreview then keeps the previously chosen family.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchBox == null || FontFamilyListView == null || _allFontFamilies == null)
                return;

            try
            {
                string searchText = SearchBox.Text?.Trim().ToLower() ?? "";

                if (string.IsNullOrEmpty(searchText))
                {
                    FontFamilyListView.ItemsSource = _allFontFamilies;
                }
                else
                {
                    FontFamilyListView.ItemsSource = _allFontFamilies.Where(f =>
                        f.Source.ToLower().Contains(searchText)).ToList();
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error searching fonts: {ex.Message}");
            }
        }

        /// <summary>
        /// These four handlers only refresh the preview. UpdatePreview reads the current values
        /// back from the controls itself.
        /// </summary>
        private void FontFamilyListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void FontSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void FontSizeComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void StyleCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>
        /// Applies the family only when an item is selected and the size only when the combo text
        /// parses as a double: "12.5" applies, while "12pt" or an empty box keeps the last size.
        /// Bold and italic are always read. The height check and SettingsChanged run even if the
        /// try block failed, but not after the early return.
        /// </summary>
        private void UpdatePreview()
        {
            if (PreviewText == null || CurrentFontDisplay == null || CurrentSizeDisplay == null)
                return;

            try
            {
                var selectedFont = FontFamilyListView?.SelectedItem as FontFamily;
                if (selectedFont != null)
                {
                    PreviewText.FontFamily = selectedFont;
                    CurrentFontDisplay.Text = selectedFont.Source;
                    SelectedFontFamily = selectedFont.Source;
                }

                if (FontSizeComboBox != null && double.TryParse(FontSizeComboBox.Text, out var selectedSize))
                {
                    PreviewText.FontSize = selectedSize;
                    CurrentSizeDisplay.Text = selectedSize.ToString();
                    SelectedFontSize = selectedSize;
                }

                // Update font weight and style
                SelectedFontBold = BoldCheckBox?.IsChecked == true;
                SelectedFontItalic = ItalicCheckBox?.IsChecked == true;

                PreviewText.FontWeight = SelectedFontBold ? FontWeights.Bold : FontWeights.Normal;
                PreviewText.FontStyle = SelectedFontItalic ? FontStyles.Italic : FontStyles.Normal;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error updating preview: {ex.Message}");
            }

            UpdatePhysicalHeightDisplay();
            SettingsChanged?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Shows the measured height in red below 3mm or above 10mm and in green otherwise; exactly
        /// 3.0 or 10.0 counts as within limits. With blank preview text, no size or no family it
        /// shows "--" and clears the verdict.
        /// </summary>
        private void UpdatePhysicalHeightDisplay()
        {
            if (PhysicalHeightDisplay == null || HeightComplianceText == null)
                return;

            try
            {
                string? textToMeasure = PreviewText?.Text;
                if (string.IsNullOrWhiteSpace(textToMeasure) || SelectedFontSize <= 0 || string.IsNullOrEmpty(SelectedFontFamily))
                {
                    PhysicalHeightDisplay.Text = "--";
                    PhysicalHeightDisplay.Foreground = new SolidColorBrush(Color.FromRgb(97, 97, 97)); // #616161
                    HeightComplianceText.Text = "";

                    if (HeightWarningText != null)
                        HeightWarningText.Visibility = Visibility.Collapsed;
                    return;
                }

                // The comparisons below use the unrounded value, so a height of 2.96mm is
                // displayed as 3.0mm yet still marked below minimum.
                double heightMm = MeasurePhysicalHeightMm(textToMeasure, SelectedFontFamily, SelectedFontSize, SelectedFontBold, SelectedFontItalic);

                // Update display with 1 decimal place
                PhysicalHeightDisplay.Text = $"{heightMm:F1}mm";

                // Check compliance with BS AU 145e
                if (heightMm < 3.0)
                {
                    // Below minimum - RED
                    PhysicalHeightDisplay.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // #F44336
                    HeightComplianceText.Text = "✗ Below minimum 3mm";
                    HeightComplianceText.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));

                    if (HeightWarningText != null)
                    {
                        HeightWarningText.Text = $"Text height {heightMm:F1}mm is below the minimum 3mm required by BS AU 145e";
                        HeightWarningText.Visibility = Visibility.Visible;
                    }
                }
                else if (heightMm > 10.0)
                {
                    // Above maximum - RED
                    PhysicalHeightDisplay.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // #F44336
                    HeightComplianceText.Text = "✗ Above maximum 10mm";
                    HeightComplianceText.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));

                    if (HeightWarningText != null)
                    {
                        HeightWarningText.Text = $"Text height {heightMm:F1}mm exceeds the maximum 10mm allowed by BS AU 145e";
                        HeightWarningText.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // Within limits - GREEN
                    PhysicalHeightDisplay.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // #4CAF50
                    HeightComplianceText.Text = "✓";
                    HeightComplianceText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));

                    if (HeightWarningText != null)
                        HeightWarningText.Visibility = Visibility.Collapsed;
                }
            }
            catch (System.Exception)
            {
                // Fail silently if calculation fails
                PhysicalHeightDisplay.Text = "--";
            }
        }

        /// <summary>
        /// Measures the physical height of text in mm for a given font, size, weight, and style.
        /// Renders a test bitmap at 300 DPI and analyses pixel rows to determine the vertical extent of the ink.
        /// </summary>
        private double MeasurePhysicalHeightMm(string text, string fontFamilyName, double fontSizePt, bool bold = false, bool italic = false)
        {
            if (string.IsNullOrWhiteSpace(text) || fontSizePt <= 0)
                return 0;

            // Convert points to millimetres: 1pt = 0.352778mm
            float fontSizeMm = (float)(fontSizePt * 0.352778);

            // The styles are combined as flags, so bold and italic together give a bold italic
            // font.
            System.Drawing.FontStyle fontStyle = System.Drawing.FontStyle.Regular;
            if (bold) fontStyle |= System.Drawing.FontStyle.Bold;
            if (italic) fontStyle |= System.Drawing.FontStyle.Italic;

            // If GDI+ throws anywhere inside, the catch estimates 70% of the em size instead: 12pt
            // is about 4.23mm, giving roughly 2.96mm.
            try
            {
                // The font is built in millimetre units from the point size, so 12pt becomes 12 ×
                // 0.352778 ≈ 4.23mm em size.
                using (var font = new System.Drawing.Font(fontFamilyName ?? "Arial", fontSizeMm, fontStyle, System.Drawing.GraphicsUnit.Millimeter))
                {
                    // First measure to determine required bitmap size
                    using (var measureBitmap = new System.Drawing.Bitmap(1, 1))
                    {
                        // Setting 300 DPI here means millimetre page units convert to pixels at
                        // the same scale as the render bitmap.
                        measureBitmap.SetResolution(300, 300);
                        using (var measureGraphics = System.Drawing.Graphics.FromImage(measureBitmap))
                        {
                            measureGraphics.PageUnit = System.Drawing.GraphicsUnit.Millimeter;
                            var measured = measureGraphics.MeasureString(text, font);

                            // The measured millimetres become pixels at 300 DPI plus 4 pixels of
                            // padding. A string measuring 40mm by 5mm gives ceil(40×300/25.4)+4 =
                            // 477 by ceil(5×300/25.4)+4 = 64.
                            int bitmapWidth = Math.Max(1, (int)Math.Ceiling(measured.Width * 300f / 25.4f) + 4);
                            int bitmapHeight = Math.Max(1, (int)Math.Ceiling(measured.Height * 300f / 25.4f) + 4);

                            using (var bitmap = new System.Drawing.Bitmap(bitmapWidth, bitmapHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                            {
                                bitmap.SetResolution(300, 300);
                                using (var g = System.Drawing.Graphics.FromImage(bitmap))
                                {
                                    g.PageUnit = System.Drawing.GraphicsUnit.Millimeter;
                                    // A white background means any pixel with a colour byte below
                                    // 250 counts as ink, including anti-aliased edges.
                                    g.Clear(System.Drawing.Color.White);
                                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                                    g.DrawString(text, font, System.Drawing.Brushes.Black, 0f, 0f);
                                }

                                // Find the first and last rows with dark pixels in the rendered text
                                var bounds = new System.Drawing.Rectangle(0, 0, bitmapWidth, bitmapHeight);
                                var bitmapData = bitmap.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                                int stride = bitmapData.Stride;
                                // Format32bppArgb stores each pixel as blue, green, red and alpha
                                // bytes; the scans check the first three and ignore alpha.
                                int bytesPerPixel = 4;
                                // The stride may include row padding, so the buffer is sized by
                                // stride and each row is indexed from row × stride. The bitmap is
                                // unlocked straight after copying, so the scans work on the
                                // managed copy.
                                byte[] pixelData = new byte[stride * bitmapHeight];
                                System.Runtime.InteropServices.Marshal.Copy(bitmapData.Scan0, pixelData, 0, pixelData.Length);
                                bitmap.UnlockBits(bitmapData);

                                int firstDarkRow = -1;
                                int lastDarkRow = -1;

                                // Scans from the top for the first row that contains any ink
                                // pixel, stopping at the first hit.
                                for (int row = 0; row < bitmapHeight; row++)
                                {
                                    int rowStart = row * stride;
                                    for (int col = 0; col < bitmapWidth; col++)
                                    {
                                        int pixelIndex = rowStart + col * bytesPerPixel;
                                        if (pixelData[pixelIndex] < 250 || pixelData[pixelIndex + 1] < 250 || pixelData[pixelIndex + 2] < 250)
                                        {
                                            if (firstDarkRow < 0) firstDarkRow = row;
                                            break;
                                        }
                                    }
                                    if (firstDarkRow >= 0) break;
                                }

                                // The scan upward stops at firstDarkRow, so lastDarkRow is never
                                // above it; with no ink it stops at row 0.
                                for (int row = bitmapHeight - 1; row >= Math.Max(firstDarkRow, 0); row--)
                                {
                                    int rowStart = row * stride;
                                    for (int col = 0; col < bitmapWidth; col++)
                                    {
                                        int pixelIndex = rowStart + col * bytesPerPixel;
                                        if (pixelData[pixelIndex] < 250 || pixelData[pixelIndex + 1] < 250 || pixelData[pixelIndex + 2] < 250)
                                        {
                                            if (lastDarkRow < 0) lastDarkRow = row;
                                            break;
                                        }
                                    }
                                    if (lastDarkRow >= 0) break;
                                }

                                // No ink at all gives 0, which the caller reports as below
                                // minimum.
                                if (firstDarkRow < 0)
                                    return 0;

                                // Both boundary rows are counted: ink from row 10 to row 69 is 60
                                // pixels, and 60/300 × 25.4 = 5.08mm.
                                int heightInPixels = lastDarkRow - firstDarkRow + 1;
                                return (heightInPixels / 300.0) * 25.4f;
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Fallback to estimation if rendering fails
                return (fontSizeMm * 0.7);
            }
        }

        /// <summary>
        /// Accepts any string that ColorConverter can parse, such as "#FF0000". A blank or
        /// unparseable value returns early, so SelectedColour, the picker and the preview stay as
        /// they were and no event is raised.
        /// </summary>
        private void ApplyColour(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return;

            System.Windows.Media.Color mediaColor;
            try
            {
                mediaColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }
            catch { return; }

            // Stored exactly as given, without normalising its case or format.
            SelectedColour = hex;

            // The picker is written only when its hex differs from this value, ignoring case.
            if (ColourPicker != null && !string.Equals(ColourPicker.SelectedColorHex, hex, System.StringComparison.OrdinalIgnoreCase))
            {
                ColourPicker.SelectedColorHex = hex;
            }

            if (PreviewText != null)
            {
                PreviewText.Foreground = new SolidColorBrush(mediaColor);
            }

            SettingsChanged?.Invoke(this, System.EventArgs.Empty);
        }

        private void ColourPicker_ColourChanged(object? sender, string hex)
        {
            ApplyColour(hex);
        }

        /// <summary>
        /// Callers tell Apply from Cancel by the true or false DialogResult; WPF allows setting it
        /// only on a window shown with ShowDialog.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
