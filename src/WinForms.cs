using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BRIREREL.Helpers;
using BRIREREL.Models;
using BRIREREL.Models.Showroom;
using BRIREREL.Services;
using LiteDB;
using Velopack;

namespace BRIREREL
{
    public partial class OpenShowroomDialog : Window
    {
        private readonly DatabaseService _db;
        private readonly BRIREREL.Helpers.ShowroomThumbnails _thumbnails;
        private readonly BRIREREL.Services.ShowroomImageStore _images;
        private bool _closed;

        public string SelectedGuid { get; private set; }

        public bool WantsNewDesign { get; private set; }

        public OpenShowroomDialog(BRIREREL.Services.DatabaseService db, BRIREREL.Helpers.ShowroomThumbnails thumbnails = null, BRIREREL.Services.ShowroomImageStore images = null)
        {
            InitializeComponent();
            _db = db;
            _thumbnails = thumbnails ?? new BRIREREL.Helpers.ShowroomThumbnails();
            _images = images ?? new BRIREREL.Services.ShowroomImageStore(db);
            Closed += delegate
            {
                _closed = true;
            };
            Reload();
        }

        private void Reload()
        {
            List<BRIREREL.Models.Showroom.ShowroomDesignSummary> summaries = _db.GetShowroomDesigns();
            List<OpenShowroomDialog.DesignRow> rows = summaries.Select<BRIREREL.Models.Showroom.ShowroomDesignSummary, OpenShowroomDialog.DesignRow>((BRIREREL.Models.Showroom.ShowroomDesignSummary s) => new OpenShowroomDialog.DesignRow(s)).ToList();
            DesignList.ItemsSource = rows;
            // Selecting the first row raises SelectionChanged, which enables Open and Delete. With
            // no designs both stay disabled, as set in the XAML.
            if (rows.Count > 0)
            {
                DesignList.SelectedIndex = 0;
            }
            // Execution runs synchronously only up to the first Dispatcher.Yield, so Prune below
            // always runs before any thumbnail is looked up. Exceptions are caught per row inside,
            // so the discarded task carries no error.
            _ = FillPreviewsAsync(rows, true);
            _thumbnails.Prune(summaries);
        }

        public async Task FillPreviewsAsync(List<OpenShowroomDialog.DesignRow> rows, bool yieldToWindow = true)
        {
            List<OpenShowroomDialog.DesignRow>.Enumerator enumerator = rows.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    OpenShowroomDialog.DesignRow row = enumerator.Current;
                    if (yieldToWindow)
                    {
                        // Background priority lets the window render and handle input between
                        // thumbnails, so each row's preview appears as soon as it is built.
                        await Dispatcher.Yield(DispatcherPriority.Background);
                    }
                    // Checked after the yield because the dialog may have closed while waiting;
                    // stops building previews nobody will see.
                    if (_closed)
                    {
                        break;
                    }
                    try
                    {
                        // The full design is loaded only on a cache miss. A design that no longer
                        // loads leaves the thumbnail null, so the row shows an empty frame.
                        BitmapSource cached = _thumbnails.TryGetCached(row.Summary);
                        if (cached == null)
                        {
                            BRIREREL.Models.Showroom.ShowroomDocument doc2 = _db.LoadShowroomDesign(row.Summary.Guid);
                            if (doc2 != null)
                            {
                                cached = _thumbnails.Create(row.Summary, doc2, (string hash) => _images.Load(hash));
                            }
                        }
                        row.Thumbnail = cached;
                    }
                    catch (Exception ex)
                    {
                        // One broken design must not stop the remaining previews, so the failure
                        // is only logged as a warning.
                        _db.WriteLog("Showroom preview failed for " + row.Summary.Guid + ": " + ex.Message, "Warning", "Showroom");
                    }
                }
            }
            finally
            {
                enumerator.Dispose();
            }
        }

        private void DesignList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool has = DesignList.SelectedItem is OpenShowroomDialog.DesignRow;
            OpenButton.IsEnabled = has;
            DeleteButton.IsEnabled = has;
        }

        private void DesignList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens only when the double-click lands on an item row, so double-clicking blank
            // space does not open whatever happens to be selected.
            if (DesignList.SelectedItem is OpenShowroomDialog.DesignRow && e.OriginalSource is FrameworkElement fe && fe.DataContext is OpenShowroomDialog.DesignRow)
            {
                Open_Click(sender, e);
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            BRIREREL.Models.Showroom.ShowroomDesignSummary summary = ((DesignList.SelectedItem as OpenShowroomDialog.DesignRow) ?. Summary);
            if (summary == null)
            {
                return;
            }
            SelectedGuid = summary.Guid;
            // Closes the modal dialog with true; the caller reads SelectedGuid. Cancel leaves
            // SelectedGuid null and WantsNewDesign false.
            base.DialogResult = true;
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            // Also returns true, with SelectedGuid left null, so callers must check WantsNewDesign
            // before SelectedGuid.
            WantsNewDesign = true;
            base.DialogResult = true;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            BRIREREL.Models.Showroom.ShowroomDesignSummary summary = ((DesignList.SelectedItem as OpenShowroomDialog.DesignRow) ?. Summary);
            if (summary == null)
            {
                return;
            }
            MessageBoxResult result = MessageBox.Show(this, "Delete \"" + summary.Name + "\"? This cannot be undone.", "Delete design", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                _db.DeleteShowroomDesign(summary.Guid);
                // Rebuilds the list from the database, reselects the first row and prunes the
                // deleted design's cached thumbnail.
                Reload();
            }
        }

        /// <summary>
        /// Raises PropertyChanged for Thumbnail because previews are filled in after the list is
        /// already bound and shown.
        /// </summary>
        public sealed class DesignRow : System.ComponentModel.INotifyPropertyChanged
        {
            private System.Windows.Media.ImageSource _thumbnail;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public ShowroomDesignSummary Summary { get; }
            public System.Windows.Media.ImageSource Thumbnail { get => _thumbnail;
                set
                {
                    _thumbnail = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Thumbnail"));
                }
            }

            public DesignRow(BRIREREL.Models.Showroom.ShowroomDesignSummary summary)
            {
                this.Summary = summary;
            }
        }
    }
}
namespace BRIREREL
{
    public partial class PrinterInfoDialog : Window
    {
        public PrinterInfoDialog()
        {
            InitializeComponent();
            LoadPrinterInformation();
        }

        private void LoadPrinterInformation()
        {
            try
            {
                base.Cursor = Cursors.Wait;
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
                MessageBox.Show("Error loading printer information: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                // Reset in finally so a failed load never leaves the wait cursor showing.
                base.Cursor = Cursors.Arrow;
            }
        }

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
        public string Name { get; set; } = "";


        public string StatusText { get; set; } = "";


        public string DpiX { get; set; } = "";


        public string DpiY { get; set; } = "";


        public string OffsetX { get; set; } = "";


        public string OffsetY { get; set; } = "";


        public string OffsetXmmText { get; set; } = "";

        public string OffsetYmmText { get; set; } = "";
        public string ErrorMessage { get; set; } = "";


        public bool HasError { get; set; }
    }

    public partial class PrinterSettingsDialog : Window
    {
        private PrinterPlateSettings _settings;
        private readonly DatabaseService _db = new DatabaseService();
        private readonly ObjectId _printerId;
        private readonly int _plateTemplateId;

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

        private void RefreshUI()
        {
            // Formatted with the current culture, so the decimal separator follows the user's
            // regional settings.
            OffsetXText.Text = _settings.OffsetXmm.ToString("0.0");
            OffsetYText.Text = _settings.OffsetYmm.ToString("0.0");
            WidthScaleText.Text = _settings.widthScaleMm.ToString("0.0");
            HeightScaleText.Text = _settings.heightScaleMm.ToString("0.0");
        }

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

namespace BRIREREL
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Must run before the WPF App is created. When Velopack starts the process for an
            // install hook, it runs the callback and exits without showing any UI.
            VelopackApp.Build()
                .OnAfterInstallFastCallback(_ => LegacyInstall.Remove())
                .Run();
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
namespace BRIREREL
{
    /// <summary>Single-line or multiline question box. Ask returns null when cancelled.</summary>
    public partial class PromptDialog : Window
    {
        private readonly bool _multiline;

        public string Answer { get; private set; }

        private PromptDialog(string title, string label, string initial, int maxLength,
            bool multiline, string hint)
        {
            InitializeComponent();
            Title = title;
            LabelText.Text = label;
            InputBox.Text = initial;
            // Limits typing and pasting only; an initial value longer than this is left intact.
            InputBox.MaxLength = maxLength;
            HintText.Text = hint ?? "";
            HintText.Visibility = string.IsNullOrEmpty(hint)
                ? Visibility.Collapsed : Visibility.Visible;
            _multiline = multiline;
            if (multiline)
            {
                InputBox.AcceptsReturn = true;
                InputBox.TextWrapping = TextWrapping.Wrap;
                InputBox.MinHeight = 80;
                InputBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // With multiline input, Enter must insert a newline instead of pressing OK, so OK
                // stops being the default button.
                OkButton.IsDefault = false;
            }
            // Focus is set once the window is loaded, because it cannot take focus earlier.
            // Selecting all lets typing replace the initial value.
            Loaded += (s, e) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
        }

        /// <summary>Asks the user a question; null when cancelled.</summary>
        public static string Ask(Window owner, string title, string label,
            string initial = "", int maxLength = 120, bool multiline = false, string hint = null)
        {
            var dlg = new PromptDialog(title, label, initial, maxLength, multiline, hint)
            {
                Owner = owner
            };
            // Answer is read only after OK, so cancelling or closing the window yields null.
            return dlg.ShowDialog() == true ? dlg.Answer : null;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Single-line answers are trimmed, multiline answers are kept as typed.
            // Whitespace-only input leaves the dialog open, so Ask never returns an empty answer.
            string value = _multiline ? InputBox.Text : InputBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(value)) return;
            Answer = value;
            DialogResult = true;
        }
    }
}

namespace BRIREREL
{
    public partial class RawTableViewer : Window
    {
        public RawTableViewer(string collectionName, IEnumerable<string> columnsToShow = null)
        {
            InitializeComponent();
            Title = "Viewing: " + collectionName;
            LoadData(collectionName, columnsToShow);
        }

        private void LoadData(string collectionName, IEnumerable<string> columnsToShow)
        {
            try
            {
                string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIREREL", "plates.db");
                string path = $"Filename={dbPath};Mode=Shared";

                using (LiteDatabase liteDatabase = new LiteDatabase(path))
                {
                    List<BsonDocument> list = liteDatabase.GetCollection(collectionName).FindAll().ToList();
                    DataTable dataTable = new DataTable();

                    // Without a column list, columns come from the first document only, so fields
                    // that appear only in later documents are not shown. An empty collection with
                    // no list shows the message and leaves the grid empty.
                    List<string> list2 = ((columnsToShow != null) ? columnsToShow.ToList() : list.FirstOrDefault()?.Keys.ToList());
                    if (list2 == null || list2.Count == 0)
                    {
                        MessageBox.Show("No data to show.");
                        return;
                    }

                    foreach (string col in list2)
                    {
                        // Columns default to string, so the grid sorts text-wise: "10" comes
                        // before "9".
                        dataTable.Columns.Add(col);
                    }

                    foreach (BsonDocument doc in list)
                    {
                        DataRow dataRow = dataTable.NewRow();
                        foreach (string col2 in list2)
                        {
                            // Fields missing from a document show as empty cells rather than
                            // failing the row.
                            dataRow[col2] = (doc.ContainsKey(col2) ? doc[col2]?.ToString() : "");
                        }

                        dataTable.Rows.Add(dataRow);
                    }

                    DataGridViewer.ItemsSource = dataTable.DefaultView;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load data: " + ex.Message);
            }
        }
    }
}
