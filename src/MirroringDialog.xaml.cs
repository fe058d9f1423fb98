/*
 * Shows one checkbox bound to the "print_mirrored" app setting in DatabaseService. The constructor
 * loads the stored value into the checkbox, and each change writes "true" or "false" back straight
 * away.
 */
using System;
using System.Windows;
using BRIREREL.Services;

namespace BRIREREL
{
    public partial class MirroringDialog : Window
    {
        private readonly DatabaseService _db = new DatabaseService();

        public MirroringDialog()
        {
            InitializeComponent();
            LoadMirroringSetting();
        }

        private void LoadMirroringSetting()
        {
            try
            {
                // Load the setting from settings ("true" = mirrored, anything else = normal)
                string? isMirroredStr = _db.GetAppSetting("print_mirrored");
                // The comparison ignores case, so "TRUE" also counts as mirrored. A null or empty
                // value is treated as not mirrored.
                bool isMirrored = !string.IsNullOrEmpty(isMirroredStr) && isMirroredStr.Equals("true", StringComparison.OrdinalIgnoreCase);
                MirrorCheckbox.IsChecked = isMirrored;
            }
            catch (Exception ex)
            {
                // A load failure goes only to debug output, and the user is not told.
                System.Diagnostics.Debug.WriteLine($"Error loading mirroring setting: {ex.Message}");
                // Default to unchecked (normal printing)
            }
        }

        private void MirrorCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            // Save the mirroring setting when checkbox is changed
            try
            {
                // A null IsChecked counts as not mirrored.
                bool isMirrored = MirrorCheckbox.IsChecked ?? false;
                // bool.ToString gives "True" or "False". Lowercasing it stores "true", the form
                // the loader checks for.
                _db.SetAppSetting("print_mirrored", isMirrored.ToString().ToLower());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error saving mirroring setting: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
