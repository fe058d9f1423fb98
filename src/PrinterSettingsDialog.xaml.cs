/*
 * Adjusts one printer's position and scale corrections for one plate template. The corrections
 * live in a single PrinterPlateSettings record, which is loaded from the database or, if none
 * exists yet, built with all values at zero. Every button changes one value by 0.5 mm. It then
 * writes the whole record back at once and redraws the four displayed values. Nothing is buffered,
 * so closing the dialog needs no save step.
 */
using System.Windows;
using BRIREREL.Models;
using BRIREREL.Services;
using LiteDB;

namespace BRIREREL
{
    public partial class PrinterSettingsDialog : Window
    {
        /// <summary>
        /// This is the one object every button changes and every Save writes. Its Id is fixed when
        /// the dialog is built, so all saves from one dialog carry the same Id.
        /// </summary>
        private PrinterPlateSettings _settings;
        /// <summary>
        /// The dialog creates its own DatabaseService with the parameterless constructor, rather
        /// than receiving one from the caller.
        /// </summary>
        private readonly DatabaseService _db = new DatabaseService();
        private readonly ObjectId _printerId;
        private readonly int _plateTemplateId;

        /// <summary>
        /// printerDisplayName is used only for the header text. The printer and the template are
        /// identified by printerId and plateTemplateId alone.
        /// </summary>
        public PrinterSettingsDialog(ObjectId printerId, int plateTemplateId, string printerDisplayName)
        {
            InitializeComponent();
            _printerId = printerId;
            _plateTemplateId = plateTemplateId;
            // A new record is not written until the first button click, so merely opening and
            // closing the dialog stores nothing.
            _settings = _db.GetPrinterPlateSettings(printerId, plateTemplateId) ?? new PrinterPlateSettings
            {
                Id = ObjectId.NewObjectId(),
                PrinterId = printerId,
                PlateTemplateId = plateTemplateId,
                OffsetXmm = 0.0f,
                OffsetYmm = 0.0f,
                MarginTopMm = 0.0f,
                MarginBottomMm = 0.0f,
                MarginLeftMm = 0.0f,
                MarginRightMm = 0.0f,
                widthScaleMm = 0.0f,
                heightScaleMm = 0.0f
            };
            PrinterHeaderText.Text = "Adjusting: " + printerDisplayName;
            RefreshUI();
        }

        /// <summary>
        /// Only four of the record's values are shown and changed here. The margin values loaded
        /// with the record are written back unchanged on every save.
        /// </summary>
        private void RefreshUI()
        {
            // Formatted with the current culture, so the decimal separator follows the user's
            // regional settings.
            OffsetXText.Text = _settings.OffsetXmm.ToString("0.0");
            OffsetYText.Text = _settings.OffsetYmm.ToString("0.0");
            WidthScaleText.Text = _settings.widthScaleMm.ToString("0.0");
            HeightScaleText.Text = _settings.heightScaleMm.ToString("0.0");
        }

        /// <summary>
        /// Writes the complete record, margins included. It is called after each change and before
        /// the text is redrawn.
        /// </summary>
        private void Save()
        {
            _db.SavePrinterPlateSettings(_settings);
        }

        private void OffsetXPlus_Click(object sender, RoutedEventArgs e)
        {
            // Each click is saved at once and there is no undo; Close only closes. Steps of 0.5
            // are exact in float, so three clicks give exactly 1.5, shown as "1.5".
            _settings.OffsetXmm += 0.5f;
            Save();
            RefreshUI();
        }

        private void OffsetXMinus_Click(object sender, RoutedEventArgs e)
        {
            // There is no lower bound. From a new record, one click gives -0.5, shown as "-0.5",
            // and the negative value is saved like any other.
            _settings.OffsetXmm -= 0.5f;
            Save();
            RefreshUI();
        }

        private void OffsetYPlus_Click(object sender, RoutedEventArgs e)
        {
            _settings.OffsetYmm += 0.5f;
            Save();
            RefreshUI();
        }

        private void OffsetYMinus_Click(object sender, RoutedEventArgs e)
        {
            _settings.OffsetYmm -= 0.5f;
            Save();
            RefreshUI();
        }

        private void WidthScalePlus_Click(object sender, RoutedEventArgs e)
        {
            // The width scale starts at 0.0 for a new record. Two Plus clicks give 1.0, and a
            // Minus click from 0.0 gives -0.5.
            _settings.widthScaleMm += 0.5f;
            Save();
            RefreshUI();
        }

        private void WidthScaleMinus_Click(object sender, RoutedEventArgs e)
        {
            _settings.widthScaleMm -= 0.5f;
            Save();
            RefreshUI();
        }

        private void HeightScalePlus_Click(object sender, RoutedEventArgs e)
        {
            // The height scale follows the same 0.5 step and is saved and redrawn in the same
            // order as the other buttons.
            _settings.heightScaleMm += 0.5f;
            Save();
            RefreshUI();
        }

        private void HeightScaleMinus_Click(object sender, RoutedEventArgs e)
        {
            _settings.heightScaleMm -= 0.5f;
            Save();
            RefreshUI();
        }
    }
}
