/*
 * Lets the user choose one of the printers stored in DatabaseService for a showroom document,
 * shows the rounded paper size and any saved calibration, and on Print returns the printer
 * together with a ShowroomPrintSettings. The constructor fills the labels, then LoadPrinters binds
 * the printers and preselects the one last used for "Showroom". On each selection,
 * PrinterBox_SelectionChanged loads that printer's mirror flag and describes its calibration.
 * Print_Click reads the calibration again, saves the mirror choice for that printer, builds the
 * settings and sets DialogResult.
 */
using LiteDB;
using BRIREREL.Helpers;
using BRIREREL.Models;
using BRIREREL.Models.Showroom;
using BRIREREL.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BRIREREL
{
    /// <summary>
    /// Lets the user pick a printer and confirm the paper size before printing
    /// a showroom plate.
    /// </summary>
    public partial class ShowroomPrintDialog : Window
    {
        private readonly DatabaseService _db;
        private readonly ShowroomDocument _doc;

        /// <summary>The chosen printer, or null when cancelled.</summary>
        public Printer SelectedPrinter { get; private set; }

        /// <summary>The settings to print with, or null when cancelled.</summary>
        public ShowroomPrintSettings Settings { get; private set; }

        public ShowroomPrintDialog(DatabaseService db, ShowroomDocument doc)
        {
            InitializeComponent();
            _db = db;
            _doc = doc;

            // The warning appears when either dimension differs by more than 0.01 mm; for example,
            // a helper width of 520 for a 520.4 mm document triggers it.
            var (widthMm, heightMm) = ShowroomPrintHelper.PaperSizeMm(doc);
            DesignText.Text = doc.Name;
            SizeText.Text = $"{widthMm} x {heightMm} mm";

            if (System.Math.Abs(doc.WidthMm - widthMm) > 0.01 || System.Math.Abs(doc.HeightMm - heightMm) > 0.01)
            {
                WarningText.Text = "The printer takes whole millimetres, so the paper size is rounded to the size shown above.";
            }

            LoadPrinters();
        }

        private void LoadPrinters()
        {
            var printers = _db.GetAllPrinters();
            PrinterBox.ItemsSource = printers;

            // With no printers there is nothing to select, so Print is disabled and no
            // preselection is attempted.
            if (printers.Count == 0)
            {
                CalibrationText.Text = "No printers were found on this PC.";
                PrintButton.IsEnabled = false;
                return;
            }

            // Pre-select whichever printer was used last
            var lastId = _db.GetLastSelectedPrinter("Showroom");
            // Falls back to the first printer when the stored id matches none in the list.
            var last = printers.FirstOrDefault(p => p.Id == lastId);
            PrinterBox.SelectedItem = last ?? printers[0];
        }

        private void PrinterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check on CalibrationText covers the handler running before that control has
            // been assigned.
            if (PrinterBox.SelectedItem is not Printer printer || CalibrationText == null)
            {
                return;
            }

            MirrorCheck.IsChecked = _db.GetShowroomPrintMirrored(printer.Id);
            var calibration = _db.GetShowroomPrintCalibration(printer.Id, _doc);
            CalibrationText.Text = calibration == null
                ? "No calibration is saved for this printer and plate size, so the design will print with no offset or scaling."
                : $"Using the saved calibration for this printer and plate size: offset {calibration.OffsetXmm:0.##}, {calibration.OffsetYmm:0.##} mm, " +
                  $"scale {calibration.widthScaleMm:0.##}, {calibration.heightScaleMm:0.##} mm.";
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (PrinterBox.SelectedItem is not Printer printer)
            {
                return;
            }

            // The calibration is read again here so that it belongs to the printer selected when
            // Print is clicked.
            var calibration = _db.GetShowroomPrintCalibration(printer.Id, _doc);
            var mirrored = MirrorCheck.IsChecked == true;
            _db.SetShowroomPrintMirrored(printer.Id, mirrored);

            SelectedPrinter = printer;
            // When no calibration is saved, zeros are passed for both offsets and both scale
            // values.
            Settings = new ShowroomPrintSettings(
                printer.DisplayName,
                calibration?.OffsetXmm ?? 0f,
                calibration?.OffsetYmm ?? 0f,
                calibration?.widthScaleMm ?? 0f,
                calibration?.heightScaleMm ?? 0f,
                mirrored);
            // Setting DialogResult on a window shown modally closes it, so no Close call follows.
            DialogResult = true;
        }
    }
}
