/*
 * Collects a PDF path and a front, rear or both choice, then hands the chosen plates and their
 * BSAU codes to PdfExportHelper.ExportToPdf. Plates may be null on entry, and a side is checked
 * only when it is selected. A selected side without a Plate template stops the export with a
 * warning. Results are reported by message box, and the window closes with DialogResult true only
 * after a successful export.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BRIREREL.Models;
using BRIREREL.Helpers;

namespace BRIREREL
{
    public partial class ExportDialog : Window
    {
        private readonly RegistrationPlate _frontPlate;
        private readonly RegistrationPlate _rearPlate;
        private readonly string _frontBsauCode;
        private readonly string _rearBsauCode;

        public ExportDialog(RegistrationPlate? frontPlate, RegistrationPlate? rearPlate, string frontBsauCode, string rearBsauCode)
        {
            InitializeComponent();

            _frontPlate = frontPlate;
            _rearPlate = rearPlate;
            _frontBsauCode = frontBsauCode;
            _rearBsauCode = rearBsauCode;

            // Set default filename
            string? reg = frontPlate?.RegistrationNumber ?? rearPlate?.RegistrationNumber ?? "plate";
            // The first non-null registration wins, front before rear. A blank one falls back to
            // "plate" and spaces become underscores, so "AB12 CDE" gives "AB12_CDE_export.pdf".
            reg = string.IsNullOrWhiteSpace(reg) ? "plate" : reg.Replace(" ", "_");
            FilePathTextBox.Text = $"{reg}_export.pdf";
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The save dialog is seeded with the current text, so the suggested name appears as
            // its starting file name.
            var saveDialog = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                FileName = FilePathTextBox.Text,
                Title = "Export Plates to PDF"
            };

            if (saveDialog.ShowDialog() == true)
            {
                FilePathTextBox.Text = saveDialog.FileName;
                // Confirming the save dialog also enables the Export button.
                ExportButton.IsEnabled = true;
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(FilePathTextBox.Text))
            {
                MessageBox.Show("Please select a save location.", "No Location Selected",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Both flags come only from the radio buttons, so when none is checked neither
                // side is selected and both plates go to the helper as null.
                bool exportFront = RadioFrontOnly.IsChecked == true || RadioBoth.IsChecked == true;
                bool exportRear = RadioRearOnly.IsChecked == true || RadioBoth.IsChecked == true;

                RegistrationPlate? frontToExport = exportFront ? _frontPlate : null;
                RegistrationPlate? rearToExport = exportRear ? _rearPlate : null;

                // Validate selected plates have templates
                if (exportFront && (frontToExport?.Plate == null))
                {
                    MessageBox.Show("Front plate template is not selected.", "Export Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (exportRear && (rearToExport?.Plate == null))
                {
                    MessageBox.Show("Rear plate template is not selected.", "Export Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A side that was not chosen is passed as null even if the dialog was given a
                // plate for it.
                PdfExportHelper.ExportToPdf(FilePathTextBox.Text, frontToExport, rearToExport,
                    _frontBsauCode, _rearBsauCode);

                MessageBox.Show($"PDF exported successfully to:\n{FilePathTextBox.Text}",
                    "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the helper leaves the dialog open, so the user can change the
                // path or the choice and try again.
                MessageBox.Show($"Error exporting PDF: {ex.Message}", "Export Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
