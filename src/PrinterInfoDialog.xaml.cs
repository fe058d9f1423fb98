/*
 * Lists every printer's availability, resolution and offsets in a grid. The list is loaded when
 * the dialog opens and again on each Refresh, always rebuilt from scratch. Each load turns
 * PrinterHelper's results into all-string PrinterDisplayInfo rows, so an unavailable printer can
 * show "--" in the same columns as numbers. The wait cursor is shown only while a load runs, and a
 * failed load is reported in a message box without closing the dialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BRIREREL.Helpers;

namespace BRIREREL
{
    public partial class PrinterInfoDialog : Window
    {
        public PrinterInfoDialog()
        {
            InitializeComponent();
            LoadPrinterInformation();
        }

        /// <summary>
        /// The grid is given a new list only after the whole query has been built. If any printer
        /// lookup throws, ItemsSource is not reassigned and the grid keeps the rows from the
        /// previous load.
        /// </summary>
        private void LoadPrinterInformation()
        {
            try
            {
                // The load runs on the UI thread, so the cursor is set on this window directly
                // before the work starts.
                Cursor = Cursors.Wait;
                // The query is lazy, so GetAllPrintersInfo actually runs at ToList below, still
                // inside this try. Unavailable printers show "--" instead of zero values.
                var displayData = from printer in PrinterHelper.GetAllPrintersInfo(520, 111)
                                  select new PrinterDisplayInfo
                                  {
                                      Name = printer.Name,
                                      StatusText = (printer.IsAvailable ? "Available" : "Error"),
                                      DpiX = (printer.IsAvailable ? printer.DpiX.ToString() : "--"),
                                      DpiY = (printer.IsAvailable ? printer.DpiY.ToString() : "--"),
                                      OffsetX = (printer.IsAvailable ? printer.OffsetX.ToString() : "--"),
                                      OffsetY = (printer.IsAvailable ? printer.OffsetY.ToString() : "--"),
                                      OffsetXmmText = (printer.IsAvailable ? $"{printer.OffsetXmm:F1}" : "--"),
                                      OffsetYmmText = (printer.IsAvailable ? $"{printer.OffsetYmm:F1}" : "--"),
                                      HasError = !printer.IsAvailable,
                                      ErrorMessage = printer.ErrorMessage
                                  };
                PrinterDataGrid.ItemsSource = displayData.ToList();
            }
            catch (Exception ex)
            {
                // Only the exception's message is shown. The dialog stays open, so the user can
                // try Refresh again.
                MessageBox.Show("Error loading printer information: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Reset in finally so a failed load never leaves the wait cursor showing.
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Reloads every printer rather than updating rows in place, so printers added or removed
        /// since the last load also appear or disappear.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadPrinterInformation();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// Every field is a string so "--" can sit in the same column as numbers.
    /// </summary>
    public class PrinterDisplayInfo
    {
        /// <summary>
        /// Each property starts as an empty string. A bound column therefore has text even for a
        /// value the query does not set.
        /// </summary>
        public string Name { get; set; } = "";


        public string StatusText { get; set; } = "";


        public string DpiX { get; set; } = "";


        public string DpiY { get; set; } = "";


        public string OffsetX { get; set; } = "";


        public string OffsetY { get; set; } = "";


        /// <summary>
        /// OffsetXmmText is formatted to one decimal in the current culture, so an offset of 4.27
        /// shows as "4.3", or "4,3" where the comma is the decimal separator.
        /// </summary>
        public string OffsetXmmText { get; set; } = "";

        public string OffsetYmmText { get; set; } = "";
        public string ErrorMessage { get; set; } = "";


        /// <summary>
        /// HasError is the only non-string field. It is true exactly when the printer was
        /// unavailable, that is, for the rows whose numeric columns show "--".
        /// </summary>
        public bool HasError { get; set; }
    }
}
