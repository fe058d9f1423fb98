using System;
using System.Threading.Tasks;
using System.Windows;
using BRIREREL.Helpers;
using BRIREREL.Models;
using BRIREREL.Services;

namespace BRIREREL
{
    /// <summary>
    /// Prints a sample plate to a chosen printer at a chosen size, with that printer's saved
    /// calibration and the mirroring setting, as a real print would use. It is not counted as a
    /// print and carries no BSAU marker, since the sample is no legal plate.
    /// </summary>
    public partial class TestPrintDialog : Window
    {
        private readonly DatabaseService _db = new DatabaseService();

        public TestPrintDialog()
        {
            InitializeComponent();
            PrinterComboBox.ItemsSource = _db.GetAllPrinters();
            PrinterComboBox.SelectedIndex = 0;
            PlateSizeComboBox.ItemsSource = PlateTemplateOrdering.OrderForDropdown(_db.GetAllPlateTemplates());
            PlateSizeComboBox.SelectedIndex = 0;
        }

        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            if (PrinterComboBox.SelectedItem is not Printer printer || PlateSizeComboBox.SelectedItem is not PlateTemplate template)
            {
                MessageBox.Show("Please select a printer and a plate size.");
                return;
            }

            // The same calibration and mirroring reads as MainWindow's print path.
            var settings = _db.GetPrinterPlateSettings(printer.Id, template.Id);
            string? mirrorSetting = _db.GetAppSetting("print_mirrored");
            bool isMirrored = !string.IsNullOrEmpty(mirrorSetting) && mirrorSetting.Equals("true", StringComparison.OrdinalIgnoreCase);
            var plate = new RegistrationPlate { RegistrationNumber = "AB12 CDE", HasBorder = true, Plate = template };

            PrintButton.IsEnabled = false;
            StatusText.Text = "Printing...";
            try
            {
                await Task.Run(() => PrinterHelper.PrintPlateVector(plate, printer.DisplayName,
                    template.WidthMm, template.HeightMm,
                    settings?.OffsetXmm ?? 0f, settings?.OffsetYmm ?? 0f,
                    settings?.widthScaleMm ?? 0f, settings?.heightScaleMm ?? 0f, isMirrored, ""));
                StatusText.Text = $"Test plate sent to {printer.DisplayName}.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Print failed.";
                MessageBox.Show($"Print error: {ex.Message}", "Test Print Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                PrintButton.IsEnabled = true;
            }
        }
    }
}
