/*
 * Drives the plate design window. It keeps two RegistrationPlate models, front and rear, which
 * share the registration number, dealer name and postcode typed into text boxes; each side has its
 * own template, border, flag and position settings. The edit handlers write to the models and call
 * RenderPlate. RenderPlate draws the preview into a DrawingVisual, measures how far the dealer and
 * postcode text sit below the registration, stores those distances, and runs
 * UpdateDistanceIndicators, which rebuilds the compliance issue list and the legality flags.
 * Printing and export read those stored flags and lists, so they reflect the latest render of each
 * side. Pair templates are tracked by comparing a serialized snapshot of both plates with the one
 * taken at load or save. Two System.Threading.Timer instances run on thread-pool threads: a
 * one-shot debounce that moves a registration lookup onto the dispatcher, and a 30-second loop
 * that uploads unsynced print jobs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using BRIREREL.Controls;
using BRIREREL.Helpers;
using BRIREREL.Models;
using BRIREREL.Services;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using SystemColors = System.Windows.SystemColors;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Rectangle = System.Drawing.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using Point = System.Windows.Point;
using Pen = System.Windows.Media.Pen;
using Brush = System.Windows.Media.Brush;
using FontStyle = System.Drawing.FontStyle;

namespace BRIREREL
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared data access for settings, templates, printers, logs and print jobs.
        /// LoadPlateTemplates and LoadPrinters create their own separate DatabaseService instances
        /// instead of using this one.
        /// </summary>
        private readonly DatabaseService _db = new DatabaseService();
        /// <summary>
        /// The ordered template list bound to both selector ComboBoxes. LoadPairTemplate and
        /// RefreshPlateTemplateDropdowns look templates up in it by Id, so it must be reassigned
        /// whenever the selectors' ItemsSource is.
        /// </summary>
        private List<PlateTemplate> _templates;
        private PlateTemplate _selectedTemplate;
        private PlateTemplate SelectedPlateTemplate;

        /// <summary>
        /// These are the two plate models that the preview, printing and export all read. The
        /// shared text handlers write the registration, dealer name and postcode to both. Template,
        /// border, flag and per-side position buttons change only one side.
        /// </summary>
        private RegistrationPlate _frontPlate = new RegistrationPlate();
        private RegistrationPlate _rearPlate = new RegistrationPlate();
        /// <summary>
        /// Legality flags start true and are written near the end of RenderPlate for the matching
        /// canvas. PrintPlateWithProgress and MenuExport use them to decide whether the BSAU code
        /// is passed on with the plate.
        /// </summary>
        private bool _frontPlateIsLegal = true;
        private bool _rearPlateIsLegal = true;
        /// <summary>
        /// While this is set, TextBackgroundBrush in RenderPlate returns white for every canvas
        /// instead of the per-side fill.
        /// </summary>
        private bool _isPrinting = false;

        /// <summary>
        /// Gap in millimetres from the bottom of the registration block to the top of the dealer or
        /// postcode ink. RenderPlate stores it and UpdateDistanceIndicators reads it back. NaN
        /// means the text is blank or not yet measured, and the label then shows '--' instead of a
        /// distance.
        /// </summary>
        private double _frontDealerDistanceMm = double.NaN;
        private double _frontPostcodeDistanceMm = double.NaN;
        private double _rearDealerDistanceMm = double.NaN;
        private double _rearPostcodeDistanceMm = double.NaN;

        /// <summary>
        /// Readable compliance problems for each side, cleared and rebuilt on every
        /// UpdateDistanceIndicators call. A non-empty list makes RenderPlate leave out the BSAU
        /// marker and makes PrintPlateWithProgress ask for confirmation.
        /// </summary>
        private List<string> _frontComplianceIssues = new List<string>();
        private List<string> _rearComplianceIssues = new List<string>();

        /// <summary>
        /// Compliance code drawn and printed on legal plates. LoadBsauCode fills it, and an empty
        /// value means no marker is drawn on any plate.
        /// </summary>
        private string _bsauCode = "";

        // Registration Plate Pair Template Support
        private RegistrationPlateTemplate _loadedPairTemplate = null;
        /// <summary>
        /// _pairTemplateModified caches the last modified state, so MarkPairTemplateAsModified
        /// repaints the status label only when that state flips. _pairTemplateOriginalState holds
        /// the SerializePairedPlates snapshot taken at the last load or save.
        /// </summary>
        private bool _pairTemplateModified = false;
        private string _pairTemplateOriginalState = "";

        // Registration Check Service
        private readonly RegistrationCheckService _regCheckService = new RegistrationCheckService();
        /// <summary>
        /// The debounce timer and the token source for the pending lookup.
        /// StartDebouncedRegistrationCheck replaces both together under _regCheckLock each time new
        /// input arrives, and OnClosed disposes them. The timer starts as null, so every access
        /// uses ?.
        /// </summary>
        private Timer _regCheckDebounceTimer = null!;
        private CancellationTokenSource _regCheckCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Guards the dispose-cancel-replace sequence in StartDebouncedRegistrationCheck.
        /// </summary>
        private readonly object _regCheckLock = new object();

        // Automatic print count sync
        private Timer _printCountSyncTimer = null!;

        /// <summary>
        /// Order matters here. Templates are loaded and selected before printers, and the
        /// pair-template label and lookup panel are set to their empty states. Work that needs
        /// measured sizes (logo, responsive layout, indicators, background colour) waits for
        /// Loaded, when ActualWidth is known.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The menu header shows the running assembly's version as formatted by
            // AppVersion.Display.
            AboutVersionMenuItem.Header = AppVersion.Display(Assembly.GetExecutingAssembly().GetName().Version);
            ScreenSwitcher.Register(this);
            LoadPlateTemplates();
            LoadPrinters();
            SeedRegistrationPlateTemplates();
            LoadBsauCode();
            // A null name puts the pair-template label into its 'No template loaded' state.
            UpdatePairTemplateStatus(null, false);
            ShowRegCheckEmptyState(); // Initialize regcheck as empty
            // The sync timer starts here, so its first tick comes 30 seconds after the window is
            // constructed.
            StartPrintCountSyncTimer(); // Start automatic print count sync
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Runs once the window has been laid out. ApplyResponsiveLayout needs the real window
        /// width, and ActualWidth is still 0 before layout.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadCompanyLogo();
            LoadCustomButtons();
            LoadMirroringIndicator();
            // Both sides' indicators are refreshed so the labels show '--' and the required-field
            // state before anything has been typed.
            UpdateDistanceIndicators(_frontPlate, true);
            UpdateDistanceIndicators(_rearPlate, false);
            ApplyResponsiveLayout(ActualWidth);

            // Load preview background colour from settings
            string savedColor = _db.GetAppSetting("preview_background_color");
            // With no saved colour, the background defined in XAML stays in place.
            if (!string.IsNullOrEmpty(savedColor))
            {
                ApplyPreviewBackgroundColor(savedColor);
            }
        }

        /// <summary>
        /// Recomputes on every resize, so crossing a width threshold in either direction switches
        /// the spacing.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveLayout(e.NewSize.Width);
        }

        // Shrinks the plate area and toolbar paddings when the window is narrow, so
        // fields are less likely to be pushed off-screen as more fields become visible.
        private void ApplyResponsiveLayout(double windowWidth)
        {
            try
            {
                // Two thresholds give three bands. At 1300 px wide, compact is true and tight is
                // false, which gives 200/150 columns. Below 1200 both are true, giving 180/130. At
                // 1400 or more the full 240/180 applies.
                bool compact = windowWidth < 1400;
                bool tight = windowWidth < 1200;

                // Plate label column and preview width -- reduced from the original 240/180 at narrow widths
                double leftColumnWidth = tight ? 180 : (compact ? 200 : 240);
                double rightColumnWidth = tight ? 130 : (compact ? 150 : 180);

                // Only the label column (0) and the right-hand column (2) get fixed widths; the
                // middle column is left as declared. A row with fewer than three columns is
                // skipped.
                foreach (Grid plateRow in new Grid[] { FrontPlateRowGrid, RearPlateRowGrid })
                {
                    if (plateRow?.ColumnDefinitions.Count >= 3)
                    {
                        plateRow.ColumnDefinitions[0].Width = new GridLength(leftColumnWidth);
                        plateRow.ColumnDefinitions[2].Width = new GridLength(rightColumnWidth);
                    }
                }

                // Outer padding on the two plate rows
                double rowSidePadding = compact ? 10 : 16;
                if (FrontPlateRowGrid != null) FrontPlateRowGrid.Margin = new Thickness(rowSidePadding, compact ? 8 : 12, rowSidePadding, compact ? 4 : 6);
                if (RearPlateRowGrid != null) RearPlateRowGrid.Margin = new Thickness(rowSidePadding, compact ? 4 : 6, rowSidePadding, compact ? 8 : 12);

                // Inner padding of the titled panels
                var innerPanelPadding = new Thickness(compact ? 10 : 14);
                // Relies on the child order of each plate row: Children[0] and Children[2] are the
                // side panels and Children[1] is the preview slot. A child that is not a Border
                // keeps its current padding or margin.
                foreach (Grid plateRow in new Grid[] { FrontPlateRowGrid, RearPlateRowGrid })
                {
                    if (plateRow?.Children.Count >= 3)
                    {
                        if (plateRow.Children[0] is Border leftPanel) leftPanel.Padding = innerPanelPadding;
                        if (plateRow.Children[2] is Border rightPanel) rightPanel.Padding = innerPanelPadding;
                    }
                }

                // Gap either side of the preview image
                double previewGap = compact ? 6 : 12;
                foreach (Grid plateRow in new Grid[] { FrontPlateRowGrid, RearPlateRowGrid })
                {
                    if (plateRow?.Children.Count >= 2)
                    {
                        if (plateRow.Children[1] is Border previewSlot) previewSlot.Margin = new Thickness(previewGap, 0, previewGap, 0);
                    }
                }

                // Bottom toolbar: tighter paddings and gaps
                if (BottomToolbarGrid != null)
                {
                    BottomToolbarGrid.Margin = compact ? new Thickness(10, 6, 10, 6) : new Thickness(16, 8, 16, 8);

                    // Columns 1, 3 and 5 are used as the gaps between toolbar groups, so the grid
                    // needs at least six column definitions before they are resized.
                    if (BottomToolbarGrid.ColumnDefinitions.Count >= 6)
                    {
                        double toolbarGap = compact ? 8 : 12;
                        BottomToolbarGrid.ColumnDefinitions[1].Width = new GridLength(toolbarGap);
                        BottomToolbarGrid.ColumnDefinitions[3].Width = new GridLength(toolbarGap);
                        BottomToolbarGrid.ColumnDefinitions[5].Width = new GridLength(toolbarGap);
                    }

                    var toolbarItemPadding = compact ? new Thickness(10, 8, 10, 8) : new Thickness(16, 12, 16, 12);
                    // Every Border directly inside the toolbar grid gets the same padding. Other
                    // child types are left alone.
                    foreach (UIElement child in BottomToolbarGrid.Children)
                    {
                        if (child is Border toolbarPanel) toolbarPanel.Padding = toolbarItemPadding;
                    }
                }
            }
            catch (Exception ex)
            {
                // Ignore layout resize errors
            }
        }

        /// <summary>
        /// The image stays empty when CompanyLogoHelper returns null or throws. The null check on
        /// the control covers a layout without the logo image.
        /// </summary>
        private void LoadCompanyLogo()
        {
            try
            {
                if (CompanyLogoImage == null) return;

                var logoBitmap = CompanyLogoHelper.LoadLogo();
                if (logoBitmap != null)
                {
                    CompanyLogoImage.Source = logoBitmap;
                }
            }
            catch (Exception ex)
            {
                // Logo loading failed silently - not critical to app functionality
            }
        }

        /// <summary>
        /// Shows the mirrored-printing badge only when the stored print_mirrored setting equals
        /// 'true', ignoring case. Any other value or a missing setting hides it; an exception
        /// leaves it as it was. MenuMirroring_Click calls this again after its dialog closes.
        /// </summary>
        private void LoadMirroringIndicator()
        {
            try
            {
                if (MirroredPrintingIndicator == null) return;

                var savedMirrorSetting = _db.GetAppSetting("print_mirrored");
                bool isMirrored = !string.IsNullOrEmpty(savedMirrorSetting) &&
                                  savedMirrorSetting.Equals("true", StringComparison.OrdinalIgnoreCase);

                MirroredPrintingIndicator.Visibility = isMirrored ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Mirroring indicator loading failed silently
            }
        }

        /// <summary>
        /// Rebuilds the custom link buttons from the CustomButtons list parsed out of the stored
        /// user-details JSON. The panel is cleared first so repeated calls do not duplicate
        /// buttons. Missing user details or an empty list leave the panel empty.
        /// </summary>
        private void LoadCustomButtons()
        {
            try
            {
                CustomButtonsPanel.Children.Clear();

                var userDetailsJson = _db.GetUserDetails();
                if (string.IsNullOrEmpty(userDetailsJson))
                {
                    return;
                }

                var userDetails = new UserDetails { JsonData = userDetailsJson };
                List<CustomButton> buttons = userDetails.CustomButtons;

                if (buttons == null || buttons.Count == 0)
                {
                    return;
                }

                foreach (var button in buttons)
                {
                    // The URL travels on the button's Tag, so one shared Click handler serves
                    // every custom button.
                    Button btn = new Button
                    {
                        Content = button.Label,
                        Tag = button.Url,
                        Height = 32,
                        Padding = new Thickness(14, 0, 14, 0),
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 0, 8, 0),
                        Style = (Style)FindResource("SecondaryButton")
                    };

                    btn.Click += CustomButton_Click;
                    CustomButtonsPanel.Children.Add(btn);
                }
            }
            catch (Exception ex)
            {
                // Custom button loading failed silently
            }
        }

        /// <summary>
        /// With UseShellExecute the URL is handed to the Windows shell, which opens it with the
        /// default handler. A failure to start is shown in a warning box instead of being thrown.
        /// </summary>
        private void CustomButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string url)
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Could not open the link: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// The stored BSAU_CODE may contain the text 'NNP'. When the user details have a
        /// BsauPrefix, every occurrence is replaced by it; without a prefix the stored code is used
        /// as is. Any exception clears the code, which suppresses the marker on every plate.
        /// </summary>
        private void LoadBsauCode()
        {
            try
            {
                _bsauCode = _db.GetAppSetting("BSAU_CODE") ?? "";

                string userDetailsJson = _db.GetUserDetails();
                if (!string.IsNullOrEmpty(userDetailsJson))
                {
                    UserDetails userDetails = new UserDetails { JsonData = userDetailsJson };

                    string bsauPrefix = userDetails.BsauPrefix;
                    if (!string.IsNullOrEmpty(bsauPrefix))
                    {
                        _bsauCode = _bsauCode.Replace("NNP", bsauPrefix);
                    }
                }
            }
            catch (Exception ex)
            {
                _bsauCode = "";
            }
        }

        /// <summary>
        /// Seeding errors are swallowed so the window still opens.
        /// </summary>
        private void SeedRegistrationPlateTemplates()
        {
            try
            {
                _db.SeedRegistrationPlateTemplatesIfMissing();
            }
            catch (Exception ex)
            {
                // Plate template seeding failed - silently continue
            }
        }

        /// <summary>
        /// Binds both selectors to the same ordered list, selects the first entry, and then syncs
        /// the flag checkboxes to the model defaults. FindName returns null when a checkbox is
        /// absent, so a layout without one simply skips it.
        /// </summary>
        private void LoadPlateTemplates()
        {
            DatabaseService db = new DatabaseService();
            _templates = PlateTemplateOrdering.OrderForDropdown(db.GetAllPlateTemplates());
            PlateTemplateSelectorFront.ItemsSource = _templates;
            PlateTemplateSelectorFront.SelectedIndex = 0;
            PlateTemplateSelectorRear.ItemsSource = _templates;
            PlateTemplateSelectorRear.SelectedIndex = 0;

            // Ensure flag UI state matches defaults
            try
            {
                var flagFront = FindName("FlagCheckboxFront") as CheckBox;
                var flagRear = FindName("FlagCheckboxRear") as CheckBox;
                if (flagFront != null) flagFront.IsChecked = _frontPlate.HasFlag;
                if (flagRear != null) flagRear.IsChecked = _rearPlate.HasFlag;
                UpdateFlagPositionUI(true);
                UpdateFlagPositionUI(false);
            }
            catch { }
        }

        /// <summary>
        /// Both selectors share one printer list. Each side restores its own last-used printer by
        /// Id and falls back to the first printer when no Id is saved or the saved one is no longer
        /// listed. With no printers at all, nothing is selected and the selection handlers are
        /// never attached.
        /// </summary>
        private void LoadPrinters()
        {
            DatabaseService db = new DatabaseService();
            var printers = db.GetAllPrinters();
            PrinterSelectorFront.ItemsSource = printers;
            PrinterSelectorRear.ItemsSource = printers;

            if (printers.Any())
            {
                // Get last used printers
                var lastFrontPrinterId = db.GetLastSelectedPrinter("Front");
                var lastRearPrinterId = db.GetLastSelectedPrinter("Rear");

                // Set front printer selection
                if (lastFrontPrinterId != null)
                {
                    var frontPrinter = printers.FirstOrDefault(p => p.Id == lastFrontPrinterId);
                    if (frontPrinter != null)
                    {
                        PrinterSelectorFront.SelectedItem = frontPrinter;
                    }
                    else
                    {
                        // Fallback to first printer if last selected no longer exists
                        PrinterSelectorFront.SelectedIndex = 0;
                    }
                }
                else
                {
                    PrinterSelectorFront.SelectedIndex = 0;
                }

                // Set rear printer selection
                if (lastRearPrinterId != null)
                {
                    var rearPrinter = printers.FirstOrDefault(p => p.Id == lastRearPrinterId);
                    if (rearPrinter != null)
                    {
                        PrinterSelectorRear.SelectedItem = rearPrinter;
                    }
                    else
                    {
                        // Fallback to first printer if last selected no longer exists
                        PrinterSelectorRear.SelectedIndex = 0;
                    }
                }
                else
                {
                    PrinterSelectorRear.SelectedIndex = 0;
                }

                // Subscribe to selection changed events AFTER setting initial selection
                PrinterSelectorFront.SelectionChanged += PrinterSelectorFront_SelectionChanged;
                PrinterSelectorRear.SelectionChanged += PrinterSelectorRear_SelectionChanged;
            }
        }

        #region Per-Plate Template Selection and Printing

        /// <summary>
        /// Switching templates resizes the canvas to the new millimetre size before rendering,
        /// because RenderPlate lays everything out from the canvas's actual size. The flag panel is
        /// refreshed because the flag position choice only applies to two-line templates.
        /// </summary>
        private void PlateTemplateSelectorFront_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PlateTemplateSelectorFront.SelectedItem is PlateTemplate selectedTemplate)
            {
                _frontPlate.Plate = selectedTemplate;
                ResizeCanvasToTemplate(selectedTemplate, PlateCanvasFront);
                RenderPlate(_frontPlate, PlateCanvasFront);
                UpdateFlagPositionUI(true);
                UpdateDistanceIndicators(_frontPlate, true);
                MarkPairTemplateAsModified(); // Mark as modified when plate template changes
            }
        }

        /// <summary>
        /// Same sequence as the front handler, applied to the rear model and canvas.
        /// </summary>
        private void PlateTemplateSelectorRear_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PlateTemplateSelectorRear.SelectedItem is PlateTemplate selectedTemplate)
            {
                _rearPlate.Plate = selectedTemplate;
                ResizeCanvasToTemplate(selectedTemplate, PlateCanvasRear);
                RenderPlate(_rearPlate, PlateCanvasRear);
                UpdateFlagPositionUI(false);
                UpdateDistanceIndicators(_rearPlate, false);
                MarkPairTemplateAsModified(); // Mark as modified when plate template changes
            }
        }

        private void PrintFrontButton_Click(object sender, RoutedEventArgs e)
        {
            PrintPlateWithProgress(_frontPlate, PlateCanvasFront, PrinterSelectorFront,
                                  PrintFrontButton, PrintFrontStatus, "Front");
        }

        private void PrintRearButton_Click(object sender, RoutedEventArgs e)
        {
            PrintPlateWithProgress(_rearPlate, PlateCanvasRear, PrinterSelectorRear,
                                  PrintRearButton, PrintRearStatus, "Rear");
        }

        /// <summary>
        /// This is async void, so nothing awaits it and its try block must catch every failure
        /// after the checks. The code before the first await runs synchronously, so the validation
        /// and compliance message boxes appear straight away and block the click.
        /// </summary>
        private async void PrintPlateWithProgress(RegistrationPlate plate, Canvas canvas,
            ComboBox printerSelector, Button printButton, TextBlock statusLabel, string plateName)
        {
            // Needs both a template on the plate and a Printer object selected. If either is
            // missing, the method stops before touching any state.
            if (plate?.Plate == null || !(printerSelector.SelectedItem is Printer selectedPrinter))
            {
                System.Windows.MessageBox.Show("Please select a printer and a plate template.");
                return;
            }

            // This is the issue list UpdateDistanceIndicators built on the last render of this
            // side. A non-empty list needs an explicit Yes to continue.
            var issues = plateName == "Front" ? _frontComplianceIssues : _rearComplianceIssues;
            if (issues.Count > 0)
            {
                var issueList = string.Join("\n", issues.Select(i => $"  • {i}"));
                var answer = System.Windows.MessageBox.Show(
                    $"This plate has the following compliance issues:\n\n{issueList}\n\nThe BSAU compliance marker will not be included on this plate as it is non-compliant.\n\nDo you still want to print?",
                    "Compliance Warning",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                // Any answer other than Yes, including closing the box, cancels the print.
                if (answer != System.Windows.MessageBoxResult.Yes) return;
            }

            // Disable button and show printing status
            printButton.IsEnabled = false;
            // The button disabled just above stays disabled until the finally block. That block
            // runs only after the 3-second status reset, so this side cannot be printed again
            // during a print or for 3 seconds after it.
            statusLabel.Text = "Preparing...";
            statusLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 146, 60)); // Orange warning color

            var sw = Stopwatch.StartNew();

            try
            {
                // Load bottom line gap setting before printing
                string bottomLineGapStr = _db.GetAppSetting("bottom_line_gap_mm");
                // The gap between the bottom-line texts is stored on the plate model, so the print
                // helper receives it along with the plate. A missing or unparseable setting gives
                // 4.0 mm, the same default RenderPlate uses.
                plate.BottomLineGapMm = !string.IsNullOrEmpty(bottomLineGapStr) && double.TryParse(bottomLineGapStr, out double gapVal) ? gapVal : 4.0;

                // Load printer-specific offset and scaling settings (null if not configured)
                var printerPlateSettings = _db.GetPrinterPlateSettings(selectedPrinter.Id, plate.Plate.Id);

                // Get mirroring setting
                string mirrorSetting = _db.GetAppSetting("print_mirrored");
                bool isMirrored = !string.IsNullOrEmpty(mirrorSetting) && mirrorSetting.Equals("true", StringComparison.OrdinalIgnoreCase);

                // Get calibration values from database
                float offsetXmm = printerPlateSettings?.OffsetXmm ?? 0f;
                // With no saved settings for this printer and template pair, all four calibration
                // values are 0.
                float offsetYmm = printerPlateSettings?.OffsetYmm ?? 0f;
                float widthScaleMm = printerPlateSettings?.widthScaleMm ?? 0f;
                float heightScaleMm = printerPlateSettings?.heightScaleMm ?? 0f;

                // Show rendering status
                statusLabel.Text = "Rendering...";

                // Allow UI to update before starting render
                await Task.Delay(50);

                // Conditionally include BSAU code based on registration plate legality
                bool isPlateLegal = (plateName == "Front") ? _frontPlateIsLegal : _rearPlateIsLegal;
                // The marker follows the legality flag from the last render of this plate, which
                // agrees with the issue list shown above.
                string bsauCodeForPrint = isPlateLegal ? _bsauCode : "";

                // Print on background thread with calibration offsets and mirroring
                await Task.Run(() =>
                {
                    // Runs on a thread-pool thread so the window stays responsive. The printer
                    // name, dimensions, calibration values, mirroring and marker text are all
                    // captured before the call.
                    PrinterHelper.PrintPlateVector(plate, selectedPrinter.DisplayName,
                        plate.Plate.WidthMm, plate.Plate.HeightMm,
                        offsetXmm, offsetYmm, widthScaleMm, heightScaleMm, isMirrored, bsauCodeForPrint);
                });

                // The elapsed time covers settings loading, the 50 ms yield and the print call
                // itself.
                sw.Stop();

                // Success feedback
                statusLabel.Text = "Sent to printer!";
                // Everything after this point runs only when PrintPlateVector returned without
                // throwing. The print count and the job record are therefore added only for prints
                // the helper accepted. InsertPrintJob queues a record that SyncPrintCountToServer
                // later uploads and marks as synced.
                statusLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)); // Green success color

                // Log print operation
                _db.WriteLog($"Printed {plateName} plate: {plate.RegistrationNumber} to {selectedPrinter.DisplayName} in {sw.ElapsedMilliseconds}ms", "Info", "Printing");

                // Track print for sync to website (local count incremented on successful print)
                _db.IncrementPrintCount();

                // Record individual print job for automatic sync
                _db.InsertPrintJob(selectedPrinter.DisplayName);

                // Reset status after a moment
                await Task.Delay(3000);
                // The status returns to Ready 3 seconds after success, and only then does the
                // finally block re-enable the button.
                statusLabel.Text = "Ready";
                statusLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)); // Gray color
            }
            catch (Exception ex)
            {
                // On failure the error is shown and logged with its stack trace, and the status
                // stays red for 3 seconds. No print count or job record is added.
                sw.Stop();
                statusLabel.Text = "Print failed!";
                statusLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)); // Red error color

                // Show error to user
                System.Windows.MessageBox.Show($"Print error: {ex.Message}", "Print Failed",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                // Log error
                _db.WriteLog($"Print failed for {plateName} plate: {ex.Message}", "Error", "Printing", ex.StackTrace);

                // Reset status after error
                await Task.Delay(3000);
                statusLabel.Text = "Ready";
                statusLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)); // Gray color
            }
            finally
            {
                // Runs on both paths, after their 3-second delays.
                printButton.IsEnabled = true;
            }
        }

        #endregion

        #region Registration Plate Pair Templates

        private void SavePairTemplate_Click(object sender, RoutedEventArgs e)
        {
            SavePairTemplate();
        }

        private void LoadPairTemplate_Click(object sender, RoutedEventArgs e)
        {
            LoadPairTemplate();
        }

        /// <summary>
        /// Both sides need a template because a saved pair refers to both plate templates. This is
        /// async void so the API sync can be awaited after the success message without a caller.
        /// </summary>
        private async void SavePairTemplate()
        {
            try
            {
                if (_frontPlate?.Plate == null || _rearPlate?.Plate == null)
                {
                    System.Windows.MessageBox.Show("Please select plate templates for both front and rear plates first.",
                        "No Templates Selected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Show save dialog with dropdown for existing templates
                var dialog = new SaveTemplateDialog(GenerateSuggestedPairTemplateName(_frontPlate, _rearPlate));
                // The dialog opens with a name suggested from the current plates. If the user
                // picks an existing template in it, that object is filled from the plates instead
                // of a new one being created.
                dialog.Owner = this;
                if (dialog.ShowDialog() == true)
                {
                    RegistrationPlateTemplate template;

                    // Check if overwriting an existing template
                    if (dialog.SelectedExistingTemplate != null)
                    {
                        // Overwrite existing template
                        template = dialog.SelectedExistingTemplate;
                        // Reuses the chosen template object and fills it from the current front
                        // and rear plates under the name typed in the dialog.
                        RegistrationPlateTemplate.UpdateFromRegistrationPlates(
                            template,
                            _frontPlate,
                            _rearPlate,
                            dialog.TemplateName);
                    }
                    else
                    {
                        // Create new template
                        template = RegistrationPlateTemplate.FromRegistrationPlates(_frontPlate, _rearPlate, dialog.TemplateName);
                    }

                    // Save or update in database
                    _db.SaveRegistrationPlateTemplate(template);

                    // Update status
                    _loadedPairTemplate = template;
                    // The baseline snapshot is retaken from the plates as saved, so the status
                    // label loses its asterisk until the next real change.
                    _pairTemplateModified = false;
                    _pairTemplateOriginalState = SerializePairedPlates(_frontPlate, _rearPlate);
                    UpdatePairTemplateStatus(template.Name, false);

                    // Read again from the dialog, which still holds the overwrite choice after it
                    // has closed.
                    string action = dialog.SelectedExistingTemplate != null ? "updated" : "saved";
                    System.Windows.MessageBox.Show($"Template pair '{dialog.TemplateName}' {action} successfully!",
                        "Template Saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                    // Trigger immediate sync to API
                    await SyncAllTemplatesWithApi();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error saving template: {ex.Message}",
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        // Helper method to sync all plate templates with API
        private async Task SyncAllTemplatesWithApi()
        {
            // Runs only after the local save has succeeded, so every failure here is swallowed and
            // the local copy stays as saved. Results that need reauthentication and other
            // unsuccessful results are not reported to the user either.
            try
            {
                using (var apiService = new ApiService())
                {
                    var result = await apiService.SyncPlateTemplatesAsync();
                    if (result.IsSuccess)
                    {
                        var count = _db.CountRegistrationPlateTemplates();
                    }
                    else if (!result.RequiresReauthentication)
                    {
                        bool isNetworkError = IsNetworkError(result.ErrorMessage);
                        // Ignore network-related errors - templates will sync when back online
                    }
                }
            }
            catch (NetworkInformationException)
            {
                // No network connectivity - ignore silently
            }
            catch (SocketException)
            {
                // Network connection issue - ignore silently
            }
            catch (HttpRequestException)
            {
                // HTTP request failed - ignore silently
            }
            catch (TaskCanceledException)
            {
                // Request timed out - ignore silently
            }
            catch (Exception ex)
            {
                // Suppress all other exceptions to avoid disrupting local functionality
                // Templates saved locally remain valid even if API sync fails
            }
        }

        // Helper method to check if an error is network-related
        private bool IsNetworkError(string errorMessage)
        {
            // Case-insensitive substring match against a fixed list. For example, 'Connection
            // timed out after 30s' contains 'connection timed out' and returns true. Null or empty
            // input returns false.
            if (string.IsNullOrEmpty(errorMessage))
                return false;

            var networkErrorIndicators = new[]
            {
                "network error", "no internet", "connection failed", "dns", "timeout",
                "unreachable", "connection refused", "network is unreachable",
                "name resolution failed", "connection timed out", "api url not configured"
            };

            return networkErrorIndicators.Any(indicator =>
                errorMessage.IndexOf(indicator, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Changes are applied only when the dialog returns true with a selection. The saved pair
        /// refers to plate templates by Id, and both must still be present in _templates or nothing
        /// is changed.
        /// </summary>
        private void LoadPairTemplate()
        {
            try
            {
                var dialog = new LoadTemplateDialog();
                dialog.Owner = this;
                if (dialog.ShowDialog() == true && dialog.SelectedTemplate != null)
                {
                    var template = dialog.SelectedTemplate;

                    // Find the plate templates that match the saved template
                    var frontTemplate = _templates.FirstOrDefault(pt => pt.Id == template.FrontPlateTemplateId);
                    var rearTemplate = _templates.FirstOrDefault(pt => pt.Id == template.RearPlateTemplateId);

                    if (frontTemplate == null || rearTemplate == null)
                    {
                        System.Windows.MessageBox.Show("One or both plate templates referenced by this saved template no longer exist.",
                            "Template Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }

                    // Preserve current registration numbers
                    string currentRegistration = _frontPlate.RegistrationNumber;

                    // Apply the template
                    template.ApplyToRegistrationPlates(_frontPlate, _rearPlate, frontTemplate, rearTemplate);

                    // Restore registration numbers
                    _frontPlate.RegistrationNumber = currentRegistration;
                    // Both sides receive the front plate's registration, matching the single
                    // shared registration box.
                    _rearPlate.RegistrationNumber = currentRegistration;

                    // Update UI controls
                    PlateTemplateSelectorFront.SelectedItem = frontTemplate;
                    PlateTemplateSelectorRear.SelectedItem = rearTemplate;
                    // The checkboxes and selectors are set from the model. If their change
                    // handlers fire, MarkPairTemplateAsModified compares against the previous
                    // baseline, which is replaced at the end of this method anyway.
                    BorderCheckboxFront.IsChecked = _frontPlate.HasBorder;
                    BorderCheckboxRear.IsChecked = _rearPlate.HasBorder;
                    UpdateBorderThicknessPanel(true);
                    UpdateBorderThicknessPanel(false);

                    // Update flags
                    try
                    {
                        var flagFront = FindName("FlagCheckboxFront") as CheckBox;
                        var flagRear = FindName("FlagCheckboxRear") as CheckBox;
                        if (flagFront != null) flagFront.IsChecked = _frontPlate.HasFlag;
                        if (flagRear != null) flagRear.IsChecked = _rearPlate.HasFlag;
                        UpdateFlagPositionUI(true);
                        UpdateFlagPositionUI(false);
                    }
                    catch { }
                    // The shared dealer and postcode boxes are filled from the front plate,
                    // because the text handlers copy one value to both sides.
                    inputDealerName.Text = _frontPlate.DealerName ?? "";
                    inputPostCode.Text = _frontPlate.Postcode ?? "";
                    if (PostCodeTwoLinesCheckbox != null)
                    {
                        PostCodeTwoLinesCheckbox.IsChecked = _frontPlate.PostCodeTwoLines;
                    }

                    // Resize canvases and re-render
                    ResizeCanvasToTemplate(frontTemplate, PlateCanvasFront);
                    // Both canvases are resized and rendered directly. A selector set to the
                    // template it already shows raises no SelectionChanged, so its handler would
                    // not redraw.
                    ResizeCanvasToTemplate(rearTemplate, PlateCanvasRear);
                    RenderPlate(_frontPlate, PlateCanvasFront);
                    RenderPlate(_rearPlate, PlateCanvasRear);
                    UpdateDistanceIndicators(_frontPlate, true);
                    UpdateDistanceIndicators(_rearPlate, false);

                    // Update LastUsedDate
                    _db.UpdateRegistrationPlateTemplateLastUsed(template.Id);

                    // Track loaded template for modifications
                    _loadedPairTemplate = template;
                    // The baseline is taken last, after every control and model update above, so
                    // the newly loaded pair shows as unmodified.
                    _pairTemplateModified = false;
                    _pairTemplateOriginalState = SerializePairedPlates(_frontPlate, _rearPlate);
                    UpdatePairTemplateStatus(template.Name, false);

                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error loading template: {ex.Message}",
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Joins the parts with spaces, with 'Pair' always last, and prepends 'My ' only when
        /// nothing else was added. For example, no dealer, front bordered and both flagged gives
        /// 'Front Bordered Both Flagged Pair', while a plain pair gives 'My Pair'. The dealer name
        /// comes from the front plate only.
        /// </summary>
        private string GenerateSuggestedPairTemplateName(RegistrationPlate frontPlate, RegistrationPlate rearPlate)
        {
            List<string> nameParts = new List<string>();

            // Add dealer name if present
            if (!string.IsNullOrWhiteSpace(frontPlate.DealerName))
            {
                nameParts.Add(frontPlate.DealerName);
            }

            // Add border status
            if (frontPlate.HasBorder || rearPlate.HasBorder)
            {
                if (frontPlate.HasBorder && rearPlate.HasBorder)
                    nameParts.Add("Both Bordered");
                else if (frontPlate.HasBorder)
                    nameParts.Add("Front Bordered");
                else
                    nameParts.Add("Rear Bordered");
            }

            // Add flag status
            if (frontPlate.HasFlag || rearPlate.HasFlag)
            {
                if (frontPlate.HasFlag && rearPlate.HasFlag)
                    nameParts.Add("Both Flagged");
                else if (frontPlate.HasFlag)
                    nameParts.Add("Front Flagged");
                else
                    nameParts.Add("Rear Flagged");
            }

            nameParts.Add("Pair");

            return nameParts.Count > 1 ? string.Join(" ", nameParts) : "My " + string.Join(" ", nameParts);
        }

        /// <summary>
        /// Shows a gray placeholder when nothing is loaded. Otherwise it shows the name in green,
        /// or in red with a trailing '*' once the plates differ from the baseline snapshot.
        /// </summary>
        private void UpdatePairTemplateStatus(string templateName, bool isModified)
        {
            if (string.IsNullOrEmpty(templateName))
            {
                PairTemplateStatus.Text = "No template loaded";
                PairTemplateStatus.Foreground = System.Windows.Media.Brushes.Gray;
            }
            else
            {
                PairTemplateStatus.Text = templateName + (isModified ? "*" : "");
                PairTemplateStatus.Foreground = isModified ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Green;
            }
        }

        /// <summary>
        /// Does nothing until a pair template has been loaded or saved. Because it compares against
        /// the snapshot rather than counting edits, undoing a change by hand clears the asterisk
        /// again. The label is touched only when the modified state flips.
        /// </summary>
        private void MarkPairTemplateAsModified()
        {
            if (_loadedPairTemplate != null)
            {
                string currentState = SerializePairedPlates(_frontPlate, _rearPlate);
                bool isModified = currentState != _pairTemplateOriginalState;

                if (isModified != _pairTemplateModified)
                {
                    _pairTemplateModified = isModified;
                    UpdatePairTemplateStatus(_loadedPairTemplate.Name, _pairTemplateModified);
                }
            }
        }

        /// <summary>
        /// The snapshot is used only for string equality. It covers both plates' styling,
        /// positions, dealer name, postcode, flag, border and template Id, but not the registration
        /// number, so typing a new registration never marks the pair as modified.
        /// </summary>
        private string SerializePairedPlates(RegistrationPlate frontPlate, RegistrationPlate rearPlate)
        {
            var frontData = $"F:{frontPlate.HasBorder}|{frontPlate.BorderColour}|{frontPlate.DealerName}|{frontPlate.DealerNameFontName}|{frontPlate.DealerNameFontSize}|{frontPlate.DealerNameColour}|{frontPlate.DealerYPosition}|{frontPlate.PostCodeFontName}|{frontPlate.PostCodeFontSize}|{frontPlate.PostCodeColour}|{frontPlate.PostCodeYPosition}|{frontPlate.Postcode}|{frontPlate.PostCodeTwoLines}|{frontPlate.HasFlag}|{frontPlate.FlagPosition}|{frontPlate.Plate?.Id}|{frontPlate.BorderThickness}|{frontPlate.DealerNameFontBold}|{frontPlate.DealerNameFontItalic}|{frontPlate.PostCodeFontBold}|{frontPlate.PostCodeFontItalic}|";
            var rearData = $"R:{rearPlate.HasBorder}|{rearPlate.BorderColour}|{rearPlate.DealerName}|{rearPlate.DealerNameFontName}|{rearPlate.DealerNameFontSize}|{rearPlate.DealerNameColour}|{rearPlate.DealerYPosition}|{rearPlate.PostCodeFontName}|{rearPlate.PostCodeFontSize}|{rearPlate.PostCodeColour}|{rearPlate.PostCodeYPosition}|{rearPlate.Postcode}|{rearPlate.PostCodeTwoLines}|{rearPlate.HasFlag}|{rearPlate.FlagPosition}|{rearPlate.Plate?.Id}|{rearPlate.BorderThickness}|{rearPlate.DealerNameFontBold}|{rearPlate.DealerNameFontItalic}|{rearPlate.PostCodeFontBold}|{rearPlate.PostCodeFontItalic}";
            return frontData + rearData;
        }

        #endregion

        /// <summary>
        /// The flag position choice is shown only for two-line templates that have a flag. A null
        /// FlagPosition highlights the 'Bottom' button.
        /// </summary>
        private void UpdateFlagPositionUI(bool isFrontPlate)
        {
            try
            {
                if (isFrontPlate)
                {
                    var selectedTemplate = _frontPlate.Plate;
                    bool show = selectedTemplate != null && selectedTemplate.NumberOfLines == 2 && _frontPlate.HasFlag;
                    FrontFlagPositionPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    if (show) HighlightFlagPositionButton(true, _frontPlate.FlagPosition ?? "Bottom");
                }
                else
                {
                    var selectedTemplate = _rearPlate.Plate;
                    bool show = selectedTemplate != null && selectedTemplate.NumberOfLines == 2 && _rearPlate.HasFlag;
                    RearFlagPositionPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    if (show) HighlightFlagPositionButton(false, _rearPlate.FlagPosition ?? "Bottom");
                }
            }
            catch { }
        }

        /// <summary>
        /// A button is highlighted when its Tag text equals position exactly. Every other button in
        /// that side's three gets the unselected colours.
        /// </summary>
        private void HighlightFlagPositionButton(bool isFront, string position)
        {
            var buttons = isFront ? new[] { FrontFlagTop, FrontFlagBottom, FrontFlagBoth } : new[] { RearFlagTop, RearFlagBottom, RearFlagBoth };
            foreach (var b in buttons)
            {
                if (b.Tag?.ToString() == position)
                {
                    b.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6366F1"));
                    b.Foreground = System.Windows.Media.Brushes.White;
                }
                else
                {
                    b.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F1F5F9"));
                    b.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#475569"));
                }
            }
        }

        // Creates a copy of a canvas with a white background
        private Canvas CloneCanvasWithWhiteBackground(Canvas sourceCanvas)
        {
            // The size is copied from ActualWidth and ActualHeight, so the source canvas must
            // already have been laid out; an unmeasured source gives a zero-sized copy.
            Canvas printCanvas = new Canvas()
            {
                Width = sourceCanvas.ActualWidth,
                Height = sourceCanvas.ActualHeight,
                Background = System.Windows.Media.Brushes.White,
            };

            // Copy all children from source canvas
            foreach (UIElement element in sourceCanvas.Children)
            {
                // Only ordinary child elements are copied. Anything CloneElement cannot clone
                // comes back as null and is dropped.
                if (element is DrawingVisualHost) continue; // Skip previous renders

                UIElement cloned = CloneElement(element);
                if (cloned != null)
                {
                    printCanvas.Children.Add(cloned);
                }
            }

            // Important: Apply the same layout as the sourceCanvas so text renders at the right position
            printCanvas.Measure(new System.Windows.Size(printCanvas.Width, printCanvas.Height));
            printCanvas.Arrange(new Rect(0, 0, printCanvas.Width, printCanvas.Height));
            printCanvas.UpdateLayout();

            return printCanvas;
        }

        /// <summary>
        /// Gets an independent deep copy by round-tripping the element through XamlWriter and
        /// XamlReader. XamlWriter does not write event handlers, so the copy has none. An element
        /// that is not a FrameworkElement returns null.
        /// </summary>
        private UIElement CloneElement(UIElement element)
        {
            if (element is FrameworkElement frameworkElement)
            {
                // Deep clone the element using XAML serialization (simpler than distinct clone methods)
                string xaml = XamlWriter.Save(frameworkElement);
                using var sr = new StringReader(xaml);
                using var xr = System.Xml.XmlReader.Create(sr);
                return (UIElement)XamlReader.Load(xr);
            }
            return null;
        }

        /// <summary>
        /// Calibration settings are stored per printer and template, so both must be chosen before
        /// the dialog can open.
        /// </summary>
        private void OpenPrinterSettingsFront_Click(object sender, RoutedEventArgs e)
        {
            var selectedPrinter = PrinterSelectorFront.SelectedItem as Printer;
            if (selectedPrinter == null || _frontPlate.Plate == null)
            {
                System.Windows.MessageBox.Show("Please select a printer and a plate template.", "Cannot Open Settings",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var settingsDialog = new PrinterSettingsDialog(selectedPrinter.Id, _frontPlate.Plate.Id, selectedPrinter.DisplayName);
            settingsDialog.Owner = this;
            settingsDialog.ShowDialog();
        }

        private void OpenPrinterSettingsRear_Click(object sender, RoutedEventArgs e)
        {
            var selectedPrinter = PrinterSelectorRear.SelectedItem as Printer;
            if (selectedPrinter == null || _rearPlate.Plate == null)
            {
                System.Windows.MessageBox.Show("Please select a printer and a plate template.", "Cannot Open Settings",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var settingsDialog = new PrinterSettingsDialog(selectedPrinter.Id, _rearPlate.Plate.Id, selectedPrinter.DisplayName);
            settingsDialog.Owner = this;
            settingsDialog.ShowDialog();
        }

        #region Border and Flag Event Handlers

        /// <summary>
        /// Toggling the border shows or hides its thickness and colour controls before
        /// re-rendering. The indicators follow because the border distance check depends on this
        /// setting.
        /// </summary>
        private void BorderCheckboxFront_Changed(object sender, RoutedEventArgs e)
        {
            _frontPlate.HasBorder = BorderCheckboxFront.IsChecked == true;
            UpdateBorderThicknessPanel(true);
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified(); // Mark as modified when border changes
        }

        /// <summary>
        /// Reads the sender rather than a named field, so it works with a checkbox that is only
        /// found through FindName. A null sender counts as unchecked.
        /// </summary>
        private void FlagCheckboxFront_Changed(object sender, RoutedEventArgs e)
        {
            _frontPlate.HasFlag = (sender as CheckBox)?.IsChecked == true;
            UpdateFlagPositionUI(true);
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified(); // Mark as modified when flag changes
        }

        /// <summary>
        /// The Tag carries the position string that RenderPlate compares with 'Top', 'Bottom' and
        /// 'Both'. The position only matters on two-line plates.
        /// </summary>
        private void FrontFlagPosition_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string position)
            {
                _frontPlate.FlagPosition = position;
                HighlightFlagPositionButton(true, position);
                RenderPlate(_frontPlate, PlateCanvasFront);
                UpdateDistanceIndicators(_frontPlate, true);
                MarkPairTemplateAsModified(); // Mark as modified when flag position changes
            }
        }

        private void BorderCheckboxRear_Changed(object sender, RoutedEventArgs e)
        {
            _rearPlate.HasBorder = BorderCheckboxRear.IsChecked == true;
            UpdateBorderThicknessPanel(false);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified(); // Mark as modified when border changes
        }

        /// <summary>
        /// The thickness and colour controls are visible only while the plate has a border. When
        /// they are shown, their highlight is refreshed from the model, so values from a loaded
        /// pair template appear selected.
        /// </summary>
        private void UpdateBorderThicknessPanel(bool isFront)
        {
            if (isFront)
            {
                FrontBorderThicknessPanel.Visibility = _frontPlate.HasBorder ? Visibility.Visible : Visibility.Collapsed;
                FrontBorderColourPanel.Visibility = _frontPlate.HasBorder ? Visibility.Visible : Visibility.Collapsed;
                if (_frontPlate.HasBorder)
                {
                    HighlightThicknessButton(true, _frontPlate.BorderThickness);
                    HighlightColourSwatch(true, _frontPlate.BorderColour);
                }
            }
            else
            {
                RearBorderThicknessPanel.Visibility = _rearPlate.HasBorder ? Visibility.Visible : Visibility.Collapsed;
                RearBorderColourPanel.Visibility = _rearPlate.HasBorder ? Visibility.Visible : Visibility.Collapsed;
                if (_rearPlate.HasBorder)
                {
                    HighlightThicknessButton(false, _rearPlate.BorderThickness);
                    HighlightColourSwatch(false, _rearPlate.BorderColour);
                }
            }
        }

        /// <summary>
        /// Assigns the picker only when the hex differs ignoring case, so an equal colour is not
        /// set again.
        /// </summary>
        private void HighlightColourSwatch(bool isFront, string hex)
        {
            var picker = isFront ? FrontBorderColourPicker : RearBorderColourPicker;
            if (picker != null && !string.Equals(picker.SelectedColorHex, hex, StringComparison.OrdinalIgnoreCase))
                picker.SelectedColorHex = hex;
        }

        /// <summary>
        /// Any string ColorConverter rejects is ignored entirely, leaving the model and preview
        /// unchanged. A valid colour updates only the chosen side.
        /// </summary>
        private void ApplyBorderColour(bool isFront, string hex)
        {
            try { System.Windows.Media.ColorConverter.ConvertFromString(hex); }
            catch { return; }

            if (isFront)
            {
                _frontPlate.BorderColour = hex;
                HighlightColourSwatch(true, hex);
                RenderPlate(_frontPlate, PlateCanvasFront);
            }
            else
            {
                _rearPlate.BorderColour = hex;
                HighlightColourSwatch(false, hex);
                RenderPlate(_rearPlate, PlateCanvasRear);
            }
            MarkPairTemplateAsModified();
        }

        private void FrontBorderColourPicker_ColourChanged(object sender, string hex) => ApplyBorderColour(true, hex);
        private void RearBorderColourPicker_ColourChanged(object sender, string hex) => ApplyBorderColour(false, hex);

        /// <summary>
        /// Button i stands for thickness i + 1, so thickness 3 highlights the third button. A
        /// thickness outside 1 to 4, including the 0 that RenderPlate draws as 2 mm, highlights
        /// none.
        /// </summary>
        private void HighlightThicknessButton(bool isFront, int thickness)
        {
            var buttons = isFront ?
                new[] { FrontThickness1, FrontThickness2, FrontThickness3, FrontThickness4 } :
                new[] { RearThickness1, RearThickness2, RearThickness3, RearThickness4 };

            for (int i = 0; i < buttons.Length; i++)
            {
                if (i + 1 == thickness)
                {
                    buttons[i].Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6366F1"));
                    buttons[i].Foreground = System.Windows.Media.Brushes.White;
                }
                else
                {
                    buttons[i].Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F1F5F9"));
                    buttons[i].Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#475569"));
                }
            }
        }

        private void FrontBorderThickness_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must parse as an integer; a button with a non-numeric Tag does nothing.
            // RenderPlate uses the value directly as the border pen width in millimetres.
            if (sender is Button button && int.TryParse(button.Tag?.ToString(), out int thickness))
            {
                _frontPlate.BorderThickness = thickness;
                HighlightThicknessButton(true, thickness);
                RenderPlate(_frontPlate, PlateCanvasFront);
                UpdateDistanceIndicators(_frontPlate, true);
                MarkPairTemplateAsModified(); // Mark as modified when border thickness changes
            }
        }

        private void RearBorderThickness_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && int.TryParse(button.Tag?.ToString(), out int thickness))
            {
                _rearPlate.BorderThickness = thickness;
                HighlightThicknessButton(false, thickness);
                RenderPlate(_rearPlate, PlateCanvasRear);
                UpdateDistanceIndicators(_rearPlate, false);
                MarkPairTemplateAsModified(); // Mark as modified when border thickness changes
            }
        }

        private void FlagCheckboxRear_Changed(object sender, RoutedEventArgs e)
        {
            _rearPlate.HasFlag = (sender as CheckBox)?.IsChecked == true;
            UpdateFlagPositionUI(false);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified(); // Mark as modified when flag changes
        }

        private void RearFlagPosition_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string position)
            {
                _rearPlate.FlagPosition = position;
                HighlightFlagPositionButton(false, position);
                RenderPlate(_rearPlate, PlateCanvasRear);
                UpdateDistanceIndicators(_rearPlate, false);
                MarkPairTemplateAsModified(); // Mark as modified when flag position changes
            }
        }

        #endregion

        #region Regular Methods

        private void ResizeCanvasToTemplate(PlateTemplate template, Canvas canvas)
        {
            // Sizes the canvas to the template's physical size at the monitor's real DPI. At 96
            // DPI one millimetre is 96 / 25.4 ≈ 3.78 px, so a 520 × 111 mm template becomes about
            // 1965 × 420 px.
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerInchY;
            double mmToPx = dpi / 25.4;

            canvas.Width = template.WidthMm * mmToPx;
            canvas.Height = template.HeightMm * mmToPx;

            // Important: Force layout update so offsets work
            var size = new System.Windows.Size(canvas.Width, canvas.Height);
            canvas.Measure(size);
            canvas.Arrange(new Rect(0, 0, size.Width, size.Height));
        }

        /// <summary>
        /// Redraws one side from scratch into a single DrawingVisual. It draws the border, the
        /// bottom-line texts with their fills, the BSAU marker, the safe-zone fill and finally the
        /// registration characters, in that order, so later items paint over earlier ones. It also
        /// measures the dealer and postcode distances, stores them for its side, runs
        /// UpdateDistanceIndicators and sets that side's legality flag. The side is chosen by the
        /// canvas Name, so a canvas with any other name is drawn but changes no state.
        /// </summary>
        private void RenderPlate(RegistrationPlate plate, Canvas canvas)
        {
            // Returns quietly before layout, while the canvas has no actual size. In that case
            // nothing is cleared, stored or flagged.
            if (canvas == null || canvas.ActualWidth == 0 || canvas.ActualHeight == 0)
                return;

            // Converts points to device-independent pixels for FormattedText: 14 pt × 96 / 72 ≈
            // 18.67 DIP.
            double PtToDip(double pt) => pt * 96.0 / 72.0;

            var template = plate.Plate;
            // A missing template or font name shows a message box and leaves the previous drawing
            // on the canvas, because Clear has not run yet.
            if (template == null || string.IsNullOrWhiteSpace(template.FontName))
            {
                System.Windows.MessageBox.Show("Template or FontName is not set.");
                return;
            }

            // Clear previous rendering
            canvas.Children.Clear();

            // The registration is trimmed and uppercased. Two-line templates break it at every
            // space, so 'AB12 CDE' becomes 'AB12' over 'CDE'; one-line templates keep spaces as
            // space gaps. Two spaces in a row give three lines, including an empty middle line
            // that still takes a full line height.
            string reg = plate.RegistrationNumber?.Trim().ToUpper() ?? "";
            string[] lines = template.NumberOfLines == 2 ?
                reg.Replace(" ", "\n").Split('\n') : new[] { reg };

            // Get real DPI from the current system
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerInchY;
            double mmToPx = dpi / 25.4; // 1 mm = DPI / 25.4

            // Load FontName and determine resource folder
            string fontKey = template.FontName ?? "Standard";
            // Character metrics are in millimetres, read from the font's config section or
            // GetFontSettings' fallbacks.
            var (charHeightMm, charWidthMm, narrowCharWidthMm, charGapMm, spaceGapMm, lineSpacing) = GetFontSettings(fontKey);

            // Create DrawingVisual for rendering
            var drawingVisual = new DrawingVisual();
            // The whole drawing is built in one DrawingContext and committed when the using block
            // closes it. The host element carrying the visual is added to the canvas at the end of
            // that block.
            using (var dc = drawingVisual.RenderOpen())
            {

                // Draw border if plate has one
                if (plate.HasBorder)
                {
                    // load safe zone border layout from settings
                    double marginXMm = 7.0;
                    double marginYMm = 5.0;
                    // A thickness of 0 or less falls back to a 2 mm pen.
                    double borderWidthMm = plate.BorderThickness > 0 ? plate.BorderThickness : 2.0;
                    double cornerRadiusMm = 8.0;
                    try
                    {

                        // Each config value replaces its default only when it is present and
                        // parses as a double in the current culture. The try block only guards the
                        // configuration lookups.
                        var marginXStr = App.Configuration["ApiSettings:BorderMarginXMM"];
                        if (!string.IsNullOrEmpty(marginXStr) && double.TryParse(marginXStr, out double mx))
                            marginXMm = mx;

                        var marginYStr = App.Configuration["ApiSettings:BorderMarginYMM"];
                        if (!string.IsNullOrEmpty(marginYStr) && double.TryParse(marginYStr, out double my))
                            marginYMm = my;

                        var cornerStr = App.Configuration["ApiSettings:BorderCornerRadiusMM"];
                        if (!string.IsNullOrEmpty(cornerStr) && double.TryParse(cornerStr, out double cr))
                            cornerRadiusMm = cr;
                    }
                    catch (Exception ex)
                    {                        
                    }

                    // Add red space for flags on single-line plates
                    double flagOffsetPx = 0;
                    // Only one-line plates with a flag move the border. Its left edge shifts right
                    // by the full configured flag offset and its width shrinks by the same amount,
                    // so the right edge stays put.
                    if (plate.HasFlag && template.NumberOfLines == 1)
                    {
                        try
                        {
                            var flagOffsetStr = App.Configuration["ApiSettings:FlagOffsetMM"];
                            if (!string.IsNullOrEmpty(flagOffsetStr) && double.TryParse(flagOffsetStr, out double flagOffsetMm))
                            {
                                flagOffsetPx = flagOffsetMm * mmToPx; // Convert to pixels based on renderer's dpi, be it preview or printer
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // Worked at 96 DPI with the defaults and no flag on a 520 × 111 mm canvas: the
                    // rectangle starts 7 mm (26.5 px) in and 5 mm (18.9 px) down, and spans 506 ×
                    // 101 mm. The pen is centred on this outline, so half its width falls inside
                    // it.
                    Rect borderRect = new Rect(
                        marginXMm * mmToPx + flagOffsetPx,
                        marginYMm * mmToPx, // Borderopposite to red space to maximise use of plate.
                        canvas.ActualWidth - 2 * marginXMm * mmToPx - flagOffsetPx,
                        canvas.ActualHeight - 2 * marginYMm * mmToPx);

                    // The corner radius is the same in both directions and uses the same mm-to-px
                    // factor as the rectangle.
                    Pen borderPen = new Pen(ColourHelper.ToMediaBrush(plate.BorderColour), borderWidthMm * mmToPx);
                    dc.DrawRoundedRectangle(null, borderPen, borderRect, cornerRadiusMm * mmToPx, cornerRadiusMm * mmToPx);
                }

                double charHeightPx = charHeightMm * mmToPx;
                double charGapPx = charGapMm * mmToPx;
                double lineSpacingPx = lineSpacing * mmToPx;

                // The block height is every line's height plus the spacing between lines, and the
                // block is centred vertically. With the fallback metrics, a two-line block is 2 ×
                // 79 + 19 = 177 mm; a one-line block adds no spacing.
                double totalHeight = (lines.Length * charHeightPx) + ((lines.Length - 1) * lineSpacingPx);
                double yStart = (canvas.ActualHeight - totalHeight) / 2;

                // Determine flag position for centering shift
                string flagPosition = plate.FlagPosition ?? "Both";
                // Registration lines shift right by half the configured flag offset. A null
                // FlagPosition counts as 'Both', and with no configured offset nothing shifts.
                double flagOffset = 0;

                if (plate.HasFlag)
                {
                    try
                    {
                        var flagOffsetStr = App.Configuration["ApiSettings:FlagOffsetMM"];
                        if (!string.IsNullOrEmpty(flagOffsetStr) && double.TryParse(flagOffsetStr, out double flagOffsetMm))
                        {
                            // For multi-line plates, shift right by half the flag offset
                            flagOffset = (flagOffsetMm / 2) * mmToPx;
                        }
                    }
                    catch { }
                }

                // Step 1 measures each line and decides where it starts. The drawing loop later
                // advances with the same rules, so the two loops must stay in step.
                double[] lineWidths = new double[lines.Length];
                double[] xStarts = new double[lines.Length];

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    double lineWidth = 0;

                    // Width rules: a space adds the space gap; '1', 'I' and 'i' use the narrow
                    // width; any other character uses the normal width. A character gap follows
                    // each character unless it is the last one or is followed by a space. With the
                    // fallback metrics, 'AB12' is 50 + 11 + 50 + 11 + 14 + 11 + 50 = 197 mm.
                    for (int j = 0; j < line.Length; j++)
                    {
                        char c = line[j];
                        bool isLast = j == line.Length - 1;
                        char? next = isLast ? (char?)null : line[j + 1];

                        if (c == ' ')
                        {
                            lineWidth += (spaceGapMm * mmToPx);
                        }
                        else
                        {
                            double charWidthMmThis = (c == '1' || c == 'I' || c == 'i') ? narrowCharWidthMm : charWidthMm;
                            double charWidthPx = charWidthMmThis * mmToPx;
                            lineWidth += charWidthPx;

                            if (!isLast && next != ' ')
                                lineWidth += charGapPx;
                        }
                    }

                    lineWidths[i] = lineWidth;

                    // Determine horizontal start position with optional red space shift
                    bool addFlagShift = false;
                    if (flagOffset > 0)
                    {
                        if (lines.Length == 2)
                        {
                            if (flagPosition == "Both")
                                addFlagShift = true;
                            else if (flagPosition == "Top" && i == 0)
                                addFlagShift = true;
                            else if (flagPosition == "Bottom" && i == 1)
                                addFlagShift = true;
                        }
                        else
                        {
                            addFlagShift = true;
                        }
                    }

                    // Each line is centred on the canvas on its own before the shift, so lines of
                    // different widths have different left edges.
                    double xStart = (canvas.ActualWidth - lineWidth) / 2;
                    if (addFlagShift)
                        xStart += flagOffset;

                    xStarts[i] = xStart;
                }

                // Step 2: Compute the registration bounding box.
                double regLeft = double.MaxValue;
                // Takes the union of every line's horizontal extent and the whole text block
                // vertically. The safe-zone fill later grows this box by the safe distance.
                double regRight = double.MinValue;
                double regTop = yStart;
                double regBottom = yStart + totalHeight;

                for (int i = 0; i < lines.Length; i++)
                {
                    double lineLeft = xStarts[i];
                    double lineRight = xStarts[i] + lineWidths[i];
                    if (lineLeft < regLeft) regLeft = lineLeft;
                    if (lineRight > regRight) regRight = lineRight;
                }

                // The side is identified by the canvas's x:Name. Any other canvas gets a
                // transparent text background and leaves the stored distances and flags untouched.
                bool isRearPlate = canvas.Name == "PlateCanvasRear";
                bool isFrontPlate = canvas.Name == "PlateCanvasFront";

                // Padding around the background fill behind text
                double horizontalPaddingMm = 3.0;
                // Padding shared by every text background rectangle: 3 mm to each side and 1.5 mm
                // vertically.
                double verticalPaddingMm = 1.5;
                double horizontalPaddingPx = horizontalPaddingMm * mmToPx;
                double verticalPaddingPx = verticalPaddingMm * mmToPx;

                // Background fill drawn behind text, the marker and the registration safe zone
                Brush TextBackgroundBrush()
                {
                    // Chooses the fill: white while _isPrinting is set; otherwise a fixed colour
                    // on the rear canvas, white on the front, and transparent on any other canvas.
                    // It is evaluated each time a fill is drawn.
                    if (_isPrinting) return System.Windows.Media.Brushes.White;
                    if (isRearPlate) return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFD700"));
                    if (isFrontPlate) return System.Windows.Media.Brushes.White;
                    return System.Windows.Media.Brushes.Transparent;
                }

                // The rectangle's bottom edge sits one vertical padding below the bottom of the
                // text box. Its height is the baseline distance plus both paddings, so it covers
                // the lower part of the box rather than starting at the box's top. It extends 3 mm
                // beyond the text on each side.
                Rect TextBackgroundRect(FormattedText text, double x, double y) =>
                    new Rect(x - horizontalPaddingPx, y + text.Height - text.Baseline - verticalPaddingPx,
                        text.Width + 2 * horizontalPaddingPx, text.Baseline + 2 * verticalPaddingPx);

                // Postcode text uses the plate's postcode font, falling back to Arial, with its
                // bold, italic and colour settings.
                FormattedText CreatePostcodeText(string text, double fontSizeDip) =>
                    new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface(new System.Windows.Media.FontFamily(plate.PostCodeFontName ?? "Arial"),
                            plate.PostCodeFontItalic ? FontStyles.Italic : FontStyles.Normal,
                            plate.PostCodeFontBold ? FontWeights.Bold : FontWeights.Normal,
                            FontStretches.Normal),
                        fontSizeDip, ColourHelper.ToMediaBrush(plate.PostCodeColour),
                        VisualTreeHelper.GetDpi(this).PixelsPerDip);

                // Top of a bottom-line text and top of its ink, in pixels
                (double TopPx, double InkTopPx) GetBottomTextPosition(string text, string fontFamilyName, double fontSizePt, double yOffsetDip, bool bold = false, bool italic = false)
                {
                    // Places a bottom-line text by measuring it with GDI+ in millimetres. Its top
                    // sits 2.5 mm plus its measured height above the plate bottom, then moves by
                    // the offset converted at 0.26458 mm per DIP. A 111 mm plate with a 5 mm tall
                    // text and no offset gives a top of 103.5 mm; an offset of −10 raises it by
                    // 2.65 mm. The ink top adds the blank space GDI+ leaves above the glyphs.
                    FontStyle style = System.Drawing.FontStyle.Regular;
                    if (bold) style |= System.Drawing.FontStyle.Bold;
                    if (italic) style |= System.Drawing.FontStyle.Italic;

                    // There are 0.352778 mm per point, so 14 pt is about 4.94 mm.
                    float sizeMm = (float)(fontSizePt * 0.352778);
                    using var font = new Font(fontFamilyName ?? "Arial", sizeMm, style, GraphicsUnit.Millimeter);
                    // The 1 × 1 bitmap only supplies a Graphics to measure with; nothing is drawn
                    // on it.
                    using var measureBitmap = new Bitmap(1, 1);
                    using var graphics = Graphics.FromImage(measureBitmap);
                    graphics.PageUnit = GraphicsUnit.Millimeter;
                    float textHeightMm = graphics.MeasureString(text, font).Height;
                    float yOffsetMm = (float)(yOffsetDip * 0.26458);
                    double topMm = template.HeightMm - 2.5 - textHeightMm + yOffsetMm;
                    double inkTopMm = topMm + MeasureTextInkBounds(text, fontFamilyName, fontSizePt, bold, italic).InkHeightOffset;
                    return (topMm * mmToPx, inkTopMm * mmToPx);
                }

                // Dealer name and postcode along the bottom of the plate
                if (!string.IsNullOrWhiteSpace(plate.DealerName))
                {
                    // A font size of 0 or less falls back to 14 pt here and everywhere else these
                    // sizes are read.
                    double dealerFontSizePt = plate.DealerNameFontSize > 0 ? plate.DealerNameFontSize : 14.0;
                    double dealerFontSizeDip = PtToDip(dealerFontSizePt);
                    var dealerText = new FormattedText(plate.DealerName, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface(new System.Windows.Media.FontFamily(plate.DealerNameFontName ?? "Arial"),
                            plate.DealerNameFontItalic ? FontStyles.Italic : FontStyles.Normal,
                            plate.DealerNameFontBold ? FontWeights.Bold : FontWeights.Normal,
                            FontStretches.Normal),
                        dealerFontSizeDip, ColourHelper.ToMediaBrush(plate.DealerNameColour),
                        VisualTreeHelper.GetDpi(this).PixelsPerDip);

                    // The gap setting is read from the database on every render, so a change saved
                    // from the gap dialog shows on the next render.
                    double bottomLineGapMm = 4.0;
                    string bottomLineGapStr = _db.GetAppSetting("bottom_line_gap_mm");
                    if (!string.IsNullOrEmpty(bottomLineGapStr) && double.TryParse(bottomLineGapStr, out double gapVal))
                        bottomLineGapMm = gapVal;
                    double bottomLineGapPx = bottomLineGapMm * mmToPx;

                    FormattedText postcodeText = null;
                    FormattedText postcodeTopText = null;
                    double postcodeWidth = 0;
                    double postcodeLinePitchPx = 0;
                    if (!string.IsNullOrWhiteSpace(plate.Postcode))
                    {
                        double postcodeFontSizePt = plate.PostCodeFontSize > 0 ? plate.PostCodeFontSize : 14.0;
                        double postcodeFontSizeDip = PtToDip(postcodeFontSizePt);
                        // PostcodeLayout.Split returns one or two lines. The last entry is drawn
                        // as the bottom line, and when there are two, the first is drawn above it.
                        string[] postcodeLines = PostcodeLayout.Split(plate.Postcode, plate.PostCodeTwoLines);
                        postcodeText = CreatePostcodeText(postcodeLines[postcodeLines.Length - 1], postcodeFontSizeDip);
                        if (postcodeLines.Length == 2)
                            postcodeTopText = CreatePostcodeText(postcodeLines[0], postcodeFontSizeDip);
                        // The postcode column is as wide as its wider line, and each line is
                        // centred inside that column.
                        postcodeWidth = Math.Max(postcodeText.Width, postcodeTopText?.Width ?? 0);
                        // The line pitch comes from the font size in millimetres and is converted
                        // to pixels. The top line is drawn one pitch above the bottom line.
                        postcodeLinePitchPx = PostcodeLayout.LinePitch(postcodeFontSizePt * 0.352778) * mmToPx;
                    }

                    // The dealer name and postcode column are centred together as one group,
                    // separated by the configured gap. On a one-line flagged plate the group moves
                    // right by the same half-offset as the registration.
                    double totalBottomWidth = dealerText.Width;
                    if (postcodeText != null)
                        totalBottomWidth += bottomLineGapPx + postcodeWidth;

                    double bottomFlagShift = template.NumberOfLines == 2 ? 0 : flagOffset;
                    double dealerX = (canvas.ActualWidth - totalBottomWidth) / 2 + bottomFlagShift;
                    // dealerY includes the user's offset and is used for drawing; dealerBaseY
                    // ignores the offset. The postcode is aligned to dealerBaseY below, so moving
                    // the dealer name does not drag the postcode with it.
                    double dealerY = GetBottomTextPosition(plate.DealerName, plate.DealerNameFontName, dealerFontSizePt, plate.DealerYPosition, plate.DealerNameFontBold, plate.DealerNameFontItalic).TopPx;
                    double dealerBaseY = GetBottomTextPosition(plate.DealerName, plate.DealerNameFontName, dealerFontSizePt, 0, plate.DealerNameFontBold, plate.DealerNameFontItalic).TopPx;
                    double dealerBaseline = dealerText.Baseline;
                    // Same rectangle shape as TextBackgroundRect. It is drawn before the text so
                    // the text sits on top of its fill.
                    var dealerRect = new Rect(dealerX - horizontalPaddingPx, dealerY + dealerText.Height - dealerBaseline - verticalPaddingPx,
                        dealerText.Width + 2 * horizontalPaddingPx, dealerBaseline + 2 * verticalPaddingPx);
                    dc.DrawRectangle(TextBackgroundBrush(), null, dealerRect);

                    double postcodeX = 0;
                    double postcodeY = 0;
                    double postcodeTopX = 0;
                    double postcodeTopY = 0;
                    if (postcodeText != null)
                    {
                        double postcodeColumnX = dealerX + dealerText.Width + bottomLineGapPx;
                        postcodeX = postcodeColumnX + (postcodeWidth - postcodeText.Width) / 2;
                        double postcodeYOffsetPx = plate.PostCodeYPosition * 0.26458 * mmToPx;
                        // The bottom of the postcode's text box lines up with the bottom of the
                        // dealer name's box at its unshifted position. It then moves by its own
                        // offset, converted from DIP to millimetres to pixels.
                        postcodeY = dealerBaseY + dealerText.Height - postcodeText.Height + postcodeYOffsetPx;
                        dc.DrawRectangle(TextBackgroundBrush(), null, TextBackgroundRect(postcodeText, postcodeX, postcodeY));
                        if (postcodeTopText != null)
                        {
                            postcodeTopX = postcodeColumnX + (postcodeWidth - postcodeTopText.Width) / 2;
                            postcodeTopY = postcodeY - postcodeLinePitchPx;
                            dc.DrawRectangle(TextBackgroundBrush(), null, TextBackgroundRect(postcodeTopText, postcodeTopX, postcodeTopY));
                        }
                    }

                    // All fills are drawn before any text, so a postcode fill never covers the
                    // dealer text and the dealer fill never covers the postcode.
                    dc.DrawText(dealerText, new Point(dealerX, dealerY));
                    if (postcodeText != null)
                    {
                        dc.DrawText(postcodeText, new Point(postcodeX, postcodeY));
                        if (postcodeTopText != null)
                            dc.DrawText(postcodeTopText, new Point(postcodeTopX, postcodeTopY));
                    }
                }
                else if (!string.IsNullOrWhiteSpace(plate.Postcode))
                {
                    // Postcode without a dealer name: it is centred on its own and placed by
                    // GetBottomTextPosition using its own offset.
                    double postcodeFontSizePt = plate.PostCodeFontSize > 0 ? plate.PostCodeFontSize : 14.0;
                    double postcodeFontSizeDip = PtToDip(postcodeFontSizePt);
                    string[] postcodeLines = PostcodeLayout.Split(plate.Postcode, plate.PostCodeTwoLines);
                    string bottomLine = postcodeLines[postcodeLines.Length - 1];
                    var postcodeText = CreatePostcodeText(bottomLine, postcodeFontSizeDip);
                    var postcodeTopText = postcodeLines.Length == 2 ? CreatePostcodeText(postcodeLines[0], postcodeFontSizeDip) : null;
                    double bottomFlagShift = template.NumberOfLines == 2 ? 0 : flagOffset;
                    double postcodeX = (canvas.ActualWidth - postcodeText.Width) / 2 + bottomFlagShift;
                    double postcodeY = GetBottomTextPosition(bottomLine, plate.PostCodeFontName, postcodeFontSizePt, plate.PostCodeYPosition, plate.PostCodeFontBold, plate.PostCodeFontItalic).TopPx;
                    dc.DrawRectangle(TextBackgroundBrush(), null, TextBackgroundRect(postcodeText, postcodeX, postcodeY));

                    double postcodeTopX = 0;
                    double postcodeTopY = 0;
                    if (postcodeTopText != null)
                    {
                        postcodeTopX = (canvas.ActualWidth - postcodeTopText.Width) / 2 + bottomFlagShift;
                        postcodeTopY = postcodeY - PostcodeLayout.LinePitch(postcodeFontSizePt * 0.352778) * mmToPx;
                        dc.DrawRectangle(TextBackgroundBrush(), null, TextBackgroundRect(postcodeTopText, postcodeTopX, postcodeTopY));
                    }

                    dc.DrawText(postcodeText, new Point(postcodeX, postcodeY));
                    if (postcodeTopText != null)
                        dc.DrawText(postcodeTopText, new Point(postcodeTopX, postcodeTopY));
                }

                // Distances of the bottom-line texts from the registration, and plate legality
                double textBlockBottom = yStart + totalHeight;
                // The safe distance defaults to 7 mm. The same config key drives the indicators,
                // the legality check below and the safe-zone fill.
                double safeZoneMm = 7.0;
                try
                {
                    var safeZoneStr = App.Configuration["ApiSettings:SafeZoneThreshold"];
                    if (!string.IsNullOrEmpty(safeZoneStr) && double.TryParse(safeZoneStr, out double sz))
                        safeZoneMm = sz;
                }
                catch { }

                // NaN marks a blank text. It passes the distance test below, but the presence
                // checks that follow still make the plate illegal.
                double dealerDistanceMm = double.NaN;
                double postcodeDistanceMm = double.NaN;
                if (!string.IsNullOrWhiteSpace(plate.DealerName))
                {
                    double dealerFontSizePt = plate.DealerNameFontSize > 0 ? plate.DealerNameFontSize : 14.0;
                    // Measured from the bottom of the registration block to the top of the dealer
                    // ink and converted back to millimetres. A negative value means the ink
                    // overlaps the block.
                    dealerDistanceMm = (GetBottomTextPosition(plate.DealerName, plate.DealerNameFontName, dealerFontSizePt, plate.DealerYPosition, plate.DealerNameFontBold, plate.DealerNameFontItalic).InkTopPx - textBlockBottom) / mmToPx;
                }
                if (!string.IsNullOrWhiteSpace(plate.Postcode))
                {
                    double postcodeFontSizePt = plate.PostCodeFontSize > 0 ? plate.PostCodeFontSize : 14.0;
                    // For a two-line postcode the distance is measured to its top line. That line
                    // is positioned as if it were the bottom line and then raised by one pitch for
                    // each extra line.
                    string[] postcodeLines = PostcodeLayout.Split(plate.Postcode, plate.PostCodeTwoLines);
                    var postcodeBounds = GetBottomTextPosition(postcodeLines[0], plate.PostCodeFontName, postcodeFontSizePt, plate.PostCodeYPosition, plate.PostCodeFontBold, plate.PostCodeFontItalic);
                    double extraLinesPx = (postcodeLines.Length - 1) * PostcodeLayout.LinePitch(postcodeFontSizePt * 0.352778) * mmToPx;
                    postcodeDistanceMm = (postcodeBounds.InkTopPx - extraLinesPx - textBlockBottom) / mmToPx;
                }

                // Stored before UpdateDistanceIndicators runs below, because the indicators read
                // these fields instead of measuring again.
                if (isFrontPlate)
                {
                    _frontDealerDistanceMm = dealerDistanceMm;
                    _frontPostcodeDistanceMm = postcodeDistanceMm;
                }
                else if (isRearPlate)
                {
                    _rearDealerDistanceMm = dealerDistanceMm;
                    _rearPostcodeDistanceMm = postcodeDistanceMm;
                }

                // A text passes when it is blank or its distance is at least the safe distance.
                bool dealerSafe = double.IsNaN(dealerDistanceMm) || dealerDistanceMm >= safeZoneMm;
                bool postcodeSafe = double.IsNaN(postcodeDistanceMm) || postcodeDistanceMm >= safeZoneMm;
                bool hasDealerName = !string.IsNullOrWhiteSpace(plate.DealerName);
                bool hasPostcode = !string.IsNullOrWhiteSpace(plate.Postcode);
                bool hasRegistration = !string.IsNullOrWhiteSpace(reg);
                // First legality pass: registration, dealer name and postcode are all present, and
                // both texts are far enough from the registration.
                bool isLegal = dealerSafe && postcodeSafe && hasDealerName && hasPostcode && hasRegistration;

                // These two flags, set only here, are what printing and export read to decide
                // whether the BSAU code goes on the plate. The indicators add the edge, border and
                // text-height checks on the distances just stored, so an issue there clears them.
                if (isFrontPlate || isRearPlate)
                    UpdateDistanceIndicators(plate, isFrontPlate);
                // The chained assignment also updates the local isLegal, so the marker just below
                // follows the combined result.
                if (isFrontPlate)
                    _frontPlateIsLegal = isLegal = isLegal && _frontComplianceIssues.Count == 0;
                else if (isRearPlate)
                    _rearPlateIsLegal = isLegal = isLegal && _rearComplianceIssues.Count == 0;

                // BSAU marker only on compliant plates
                if (!string.IsNullOrWhiteSpace(_bsauCode) && isLegal)
                {
                    // The marker is 12 DIP black Arial. Its right edge sits 20 mm plus the
                    // template's BSAUOffset in from the plate's right edge, and its bottom sits
                    // 3.5 mm above the plate's bottom. Its fill extends 2 mm on every side.
                    double bsauFontSize = 12;
                    var bsauText = new FormattedText(_bsauCode, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface("Arial"), bsauFontSize, System.Windows.Media.Brushes.Black,
                        VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    double bsauPaddingPx = 2 * mmToPx;
                    double bsauOffsetPx = template.BSAUOffset * mmToPx;
                    double bsauX = canvas.ActualWidth - bsauText.Width - 20 * mmToPx - bsauOffsetPx;
                    double bsauY = canvas.ActualHeight - 3.5 * mmToPx - bsauText.Height;
                    var bsauRect = new Rect(bsauX - bsauPaddingPx, bsauY - bsauPaddingPx,
                        bsauText.Width + 2 * bsauPaddingPx, bsauText.Height + 2 * bsauPaddingPx);
                    dc.DrawRectangle(TextBackgroundBrush(), null, bsauRect);
                    dc.DrawText(bsauText, new Point(bsauX, bsauY));
                }

                // Fill the safe zone around the registration
                if (reg.Length > 0)
                {
                    // The safe-zone fill grows the registration box by the safe distance on every
                    // side, clamped at the canvas's left and top edges, with width and height
                    // capped at the canvas size. It is drawn after the bottom-line texts and the
                    // marker, so any part of them inside the zone is painted over. It comes before
                    // the characters, which sit on top.
                    double safeZonePx = safeZoneMm * mmToPx;
                    var safeZoneRect = new Rect(
                        Math.Max(0, regLeft - safeZonePx),
                        Math.Max(0, regTop - safeZonePx),
                        Math.Min(canvas.ActualWidth, regRight - regLeft + 2 * safeZonePx),
                        Math.Min(canvas.ActualHeight, regBottom - regTop + 2 * safeZonePx));
                    dc.DrawRectangle(TextBackgroundBrush(), null, safeZoneRect);
                }

                // Step 3: Draw rendered characters.
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    double xStart = xStarts[i];
                    // Lines are stacked downward from yStart, each one character height plus the
                    // line spacing below the previous one.
                    double y = yStart + (i * (charHeightPx + lineSpacingPx));

                    for (int j = 0; j < line.Length; j++)
                    {
                        char c = line[j];
                        bool isLast = j == line.Length - 1;
                        char? next = isLast ? (char?)null : line[j + 1];

                        // The advance rules repeat the width loop exactly, so each line ends at
                        // xStarts[i] + lineWidths[i].
                        if (c == ' ')
                        {
                            xStart += (spaceGapMm * mmToPx);
                        }
                        else
                        {
                            double charWidthMmThis = (c == '1' || c == 'I' || c == 'i') ? narrowCharWidthMm : charWidthMm;
                            double charWidthPx = charWidthMmThis * mmToPx;
                            // Each character goes to SvgCharacterWpfHelper with its position,
                            // height, width and the font key, and is drawn into this
                            // DrawingContext.
                            SvgCharacterWpfHelper.RenderCharacterAsBitmap(dc, c, xStart, y, charHeightPx, charWidthPx, fontKey);
                            xStart += charWidthPx;

                            if (!isLast && next != ' ')
                                xStart += charGapPx;
                        }
                    }
                }

                // Add rendering onto canvas
                canvas.Children.Add(new DrawingVisualHost(drawingVisual));
            } // DrawingContext is now closed
        }

        /// <summary>
        /// Forces both canvases to a fixed 520 × 111 mm size at the current DPI and redraws them,
        /// whatever template is selected.
        /// </summary>
        public void RenderPlateSafe()
        {
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerInchY;
            if (PlateCanvasFront != null)
            {
                PlateCanvasFront.Width = 520 * dpi / 25.4;
                PlateCanvasFront.Height = 111 * dpi / 25.4;
                RenderPlate(_frontPlate, PlateCanvasFront);
            }
            if (PlateCanvasRear != null)
            {
                PlateCanvasRear.Width = 520 * dpi / 25.4;
                PlateCanvasRear.Height = 111 * dpi / 25.4;
                RenderPlate(_rearPlate, PlateCanvasRear);
            }
        }

        /// <summary>
        /// Keeps the box uppercase in place. The caret index is clamped and restored because
        /// replacing Text would otherwise move the caret. Assigning Text raises this handler again
        /// with the text already uppercase.
        /// </summary>
        private void inputRegistrationNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (inputRegistrationNumber == null) return;

            string input = inputRegistrationNumber.Text.ToUpper();
            if (inputRegistrationNumber.Text != input)
            {
                int caret = Math.Min(inputRegistrationNumber.CaretIndex, input.Length);
                inputRegistrationNumber.Text = input;
                inputRegistrationNumber.CaretIndex = caret;
            }

            // Empty input resets the box, clears both registrations and shows the empty lookup
            // panel without queuing a lookup. RenderPlate still runs so the previous characters
            // disappear.
            if (string.IsNullOrWhiteSpace(input))
            {
                inputRegistrationNumber.Background = System.Windows.Media.Brushes.White;
                outputRegistrationValidation.Text = "";
                _frontPlate.RegistrationNumber = string.Empty;
                _rearPlate.RegistrationNumber = string.Empty;
                RenderPlate(_frontPlate, PlateCanvasFront);
                RenderPlate(_rearPlate, PlateCanvasRear);
                UpdateDistanceIndicators(_frontPlate, true);
                UpdateDistanceIndicators(_rearPlate, false);
                ShowRegCheckEmptyState();
                return;
            }

            // The input is valid when it matches at least one stored format's regex. Regex.IsMatch
            // matches anywhere in the text unless the pattern itself is anchored. The formats are
            // read from the database again on every change.
            var formats = _db.GetAllRegistrationFormats();
            bool match = formats.Any(f => Regex.IsMatch(input, f.Regex));

            if (match)
            {
                inputRegistrationNumber.Background = System.Windows.Media.Brushes.Green;
                inputRegistrationNumber.Foreground = System.Windows.Media.Brushes.White;
                outputRegistrationValidation.Text = "Valid Registration Number";
                outputRegistrationValidation.Foreground = System.Windows.Media.Brushes.Green;
            }
            else
            {
                inputRegistrationNumber.Background = System.Windows.Media.Brushes.Yellow;
                inputRegistrationNumber.Foreground = System.Windows.Media.Brushes.Black;
                outputRegistrationValidation.Text = "Invalid Registration Number";
                outputRegistrationValidation.Foreground = System.Windows.Media.Brushes.Red;
            }

            _frontPlate.RegistrationNumber = input;
            _rearPlate.RegistrationNumber = input;

            // Both sides are re-rendered before the lookup is queued. The lookup is queued for
            // valid and invalid input alike, and the debounce means only the last text entered
            // within the delay is looked up.
            RenderPlate(_frontPlate, PlateCanvasFront);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_frontPlate, true);
            UpdateDistanceIndicators(_rearPlate, false);

            // Check registration number against API if it matches the regex pattern
            StartDebouncedRegistrationCheck(input);
            return;
        }

        /// <summary>
        /// The dealer name is shared: both sides get the text exactly as typed, untrimmed. Blank or
        /// whitespace-only text counts as missing in the compliance checks.
        /// </summary>
        private void inputDealerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (inputDealerName == null) return;
            _frontPlate.DealerName = inputDealerName.Text;
            _rearPlate.DealerName = inputDealerName.Text;
            RenderPlate(_frontPlate, PlateCanvasFront);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_frontPlate, true);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified(); // Mark as modified when dealer name changes
        }

        /// <summary>
        /// Pasted text and other changes that bypass PreviewTextInput are filtered again here.
        /// Anything other than letters, digits and whitespace is dropped, the rest is uppercased,
        /// and the caret is clamped to the new length.
        /// </summary>
        private void inputPostCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (inputPostCode == null) return;

            int caretIndex = inputPostCode.CaretIndex;
            string text = inputPostCode.Text;

            // Remove characters not alphanumeric or space
                string filtered = new string(text.Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray()).ToUpper();

            // Reassigning Text raises this handler again, and that pass finds nothing left to
            // filter.
            if (text != filtered)
            {
                inputPostCode.Text = filtered;
                inputPostCode.CaretIndex = Math.Min(caretIndex, filtered.Length);
            }

            _frontPlate.Postcode = inputPostCode.Text;
            _rearPlate.Postcode = inputPostCode.Text;
            RenderPlate(_frontPlate, PlateCanvasFront);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_frontPlate, true);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified(); // Mark as modified when postcode changes
        }

        /// <summary>
        /// The null checks cover the handler firing while the window is still being built. The
        /// equality check skips the work when both sides already match, as after LoadPairTemplate
        /// sets the checkbox from the model.
        /// </summary>
        private void PostCodeTwoLinesCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (PostCodeTwoLinesCheckbox == null || PlateCanvasFront == null || PlateCanvasRear == null) return;

            var newValue = PostCodeTwoLinesCheckbox.IsChecked == true;
            if (_frontPlate.PostCodeTwoLines == newValue && _rearPlate.PostCodeTwoLines == newValue)
            {
                return; // No change needed
            }

            _frontPlate.PostCodeTwoLines = newValue;
            _rearPlate.PostCodeTwoLines = newValue;
            RenderPlate(_frontPlate, PlateCanvasFront);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_frontPlate, true);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified(); // Mark as modified when post code two lines changes
        }

        /// <summary>
        /// Blocks typed characters other than letters, digits and whitespace before they reach the
        /// box; TextChanged catches the rest.
        /// </summary>
        private void inputPostCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only allow letters, digits, and spaces
            e.Handled = !e.Text.All(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c));
        }

        private void MenuAccount_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AccountDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void HelpAbout_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();
            aboutWindow.Owner = this;
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Opens a view of the plate_templates table limited to the listed columns.
        /// </summary>
        private void MenuShowPlateTable_Click(object sender, RoutedEventArgs e)
        {
            var viewer = new RawTableViewer("plate_templates", new string[] { "Name", "WidthMm", "HeightMm", "NumberOfLines" });
            viewer.Owner = this;
            viewer.ShowDialog();
        }

        /// <summary>
        /// Reuses the load dialog for managing templates. Its result is ignored, so nothing is
        /// applied to the plates.
        /// </summary>
        private void MenuManageTemplates_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new LoadTemplateDialog();
            dialog.Title = "Manage Registration Plate Templates";
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void MenuPrinterInfo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PrinterInfoDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void MenuTestPrint_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new TestPrintDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }
        /// <summary>
        /// This is a tunnelling preview event, so Ctrl+Tab is caught before the focused control can
        /// use Tab for its own navigation.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Tab switches to the showroom screen.
            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ScreenSwitcher.ShowShowroom();
                e.Handled = true;
            }
        }

        /// <summary>
        /// ScreenSwitcher can veto the close. Cancelling returns before base.OnClosing runs.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!ScreenSwitcher.ConfirmAppClose())
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        private async void MenuCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            await AppUpdater.CheckNowAsync(this);
        }

        private void MenuLicenceAgreement_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new LicenceAgreementDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Like printing, export uses the legality flags from the last render of each side. The
        /// bottom-line gap is read again and set on both plates first.
        /// </summary>
        private void MenuExport_Click(object sender, RoutedEventArgs e)
        {
            // Load bottom line gap setting and apply to both plates
            string bottomLineGapStr = _db.GetAppSetting("bottom_line_gap_mm");
            double bottomLineGapMm = !string.IsNullOrEmpty(bottomLineGapStr) && double.TryParse(bottomLineGapStr, out double parsedGap) ? parsedGap : 4.0;
            _frontPlate.BottomLineGapMm = bottomLineGapMm;
            _rearPlate.BottomLineGapMm = bottomLineGapMm;

            string bsauCodeForFront = _frontPlateIsLegal ? _bsauCode : "";
            string bsauCodeForRear = _rearPlateIsLegal ? _bsauCode : "";
            var dialog = new ExportDialog(_frontPlate, _rearPlate, bsauCodeForFront, bsauCodeForRear);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void MenuChangeBackground_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the saved colour or the default string. Only a confirmed
            // choice is stored and applied.
            string currentColor = _db.GetAppSetting("preview_background_color") ?? "#F1F5F9";
            var dialog = new BackgroundColorDialog(currentColor);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                _db.SetAppSetting("preview_background_color", dialog.SelectedColor);
                ApplyPreviewBackgroundColor(dialog.SelectedColor);
            }
        }

        /// <summary>
        /// The stored gap is parsed as an int for the dialog. A missing or unparseable value opens
        /// it at 4.
        /// </summary>
        private void MenuBottomLineGap_Click(object sender, RoutedEventArgs e)
        {
            string savedGap = _db.GetAppSetting("bottom_line_gap_mm");
            int currentGap = 4;
            if (!string.IsNullOrEmpty(savedGap) && int.TryParse(savedGap, out int loaded))
            {
                currentGap = loaded;
            }

            var dialog = new BottomLineGapDialog(currentGap);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                _db.SetAppSetting("bottom_line_gap_mm", dialog.SelectedGapMm.ToString());
                
                // Immediately refresh the preview
                RenderPlate(_frontPlate, PlateCanvasFront);
                // The re-render picks up the new gap because RenderPlate reads the setting every
                // time.
                RenderPlate(_rearPlate, PlateCanvasRear);
                UpdateDistanceIndicators(_frontPlate, true);
                UpdateDistanceIndicators(_rearPlate, false);
            }
        }

        /// <summary>
        /// The badge is refreshed after the dialog closes, whatever its result.
        /// </summary>
        private void MenuMirroring_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new MirroringDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
            LoadMirroringIndicator();
        }

        #endregion

        #region Preview Background Color

        /// <summary>
        /// An unparseable colour string falls back to the default background instead of throwing.
        /// </summary>
        private void ApplyPreviewBackgroundColor(string hexColor)
        {
            try
            {
                PlatePreviewGrid.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hexColor));
            }
            catch
            {
                // Fallback to the default colour if the colour string is invalid
                PlatePreviewGrid.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F1F5F9"));
            }
        }

        #endregion

        #region Text Controls Event Handlers

        // Dealer Name buttons
        private void DealerStyle_Click(object sender, RoutedEventArgs e)
        {
            // Capture the current settings
            string initialFont = _frontPlate.DealerNameFontName;
            // Snapshot of the front plate's dealer style. Cancelling restores these values to both
            // plates, so any rear-only difference is replaced by the front's values.
            double initialSize = _frontPlate.DealerNameFontSize;
            bool initialBold = _frontPlate.DealerNameFontBold;
            bool initialItalic = _frontPlate.DealerNameFontItalic;
            string initialColour = _frontPlate.DealerNameColour;

            // The dialog is built from the front plate and starts with its values.
            FontPickerWindow fontDialog = new FontPickerWindow(_frontPlate, isForDealerName: true);
            fontDialog.Owner = this;
            fontDialog.Title = "Dealer Name Font";

            // Position the dialog away from the live preview so the plates stay visible.
            PositionFontDialogAwayFromPreview(fontDialog);

            // Live preview: each SettingsChanged copies the dialog's current choice to both plates
            // and re-renders while the dialog is still open.
            EventHandler updateHandler = (s, args) =>
            {
                _frontPlate.DealerNameFontName = fontDialog.SelectedFontFamily;
                _rearPlate.DealerNameFontName = fontDialog.SelectedFontFamily;
                _frontPlate.DealerNameFontSize = fontDialog.SelectedFontSize;
                _rearPlate.DealerNameFontSize = fontDialog.SelectedFontSize;
                _frontPlate.DealerNameFontBold = fontDialog.SelectedFontBold;
                _rearPlate.DealerNameFontBold = fontDialog.SelectedFontBold;
                _frontPlate.DealerNameFontItalic = fontDialog.SelectedFontItalic;
                _rearPlate.DealerNameFontItalic = fontDialog.SelectedFontItalic;
                _frontPlate.DealerNameColour = fontDialog.SelectedColour;
                _rearPlate.DealerNameColour = fontDialog.SelectedColour;
                RenderPlate(_frontPlate, PlateCanvasFront);
                RenderPlate(_rearPlate, PlateCanvasRear);
                UpdateDistanceIndicators(_frontPlate, true);
                UpdateDistanceIndicators(_rearPlate, false);
            };

            fontDialog.SettingsChanged += updateHandler;
            bool result = fontDialog.ShowDialog() == true;
            // Unsubscribed once the modal dialog returns, so a late event cannot change the plates
            // after accept or cancel.
            fontDialog.SettingsChanged -= updateHandler;

            // Only an accepted change marks the pair template as modified. A cancel restores the
            // plates and re-renders without marking.
            if (result)
            {
                // Accepted. Keep the live selection.
                MarkPairTemplateAsModified();
            }
            else
            {
                // Cancelled. Revert to the settings from before the dialog opened.
                _frontPlate.DealerNameFontName = initialFont;
                _rearPlate.DealerNameFontName = initialFont;
                _frontPlate.DealerNameFontSize = initialSize;
                _rearPlate.DealerNameFontSize = initialSize;
                _frontPlate.DealerNameFontBold = initialBold;
                _rearPlate.DealerNameFontBold = initialBold;
                _frontPlate.DealerNameFontItalic = initialItalic;
                _rearPlate.DealerNameFontItalic = initialItalic;
                _frontPlate.DealerNameColour = initialColour;
                _rearPlate.DealerNameColour = initialColour;

                RenderPlate(_frontPlate, PlateCanvasFront);
                RenderPlate(_rearPlate, PlateCanvasRear);
                UpdateDistanceIndicators(_frontPlate, true);
                UpdateDistanceIndicators(_rearPlate, false);
            }
        }

        /// <summary>
        /// Y positions are offsets in DIP (0.26458 mm each) added to the text's top position.
        /// Raising the text subtracts, so one click moves the dealer name about 0.26 mm up on both
        /// plates.
        /// </summary>
        private void DealerIncreaseHeight_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.DealerYPosition -= 1;
            _rearPlate.DealerYPosition -= 1;
            RenderPlate(_frontPlate, PlateCanvasFront);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_frontPlate, true);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified(); // Mark as modified when dealer position changes
        }

        /// <summary>
        /// Adds one DIP step, moving the dealer name about 0.26 mm down on both plates.
        /// </summary>
        private void DealerDecreaseHeight_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.DealerYPosition += 1;
            _rearPlate.DealerYPosition += 1;
            RenderPlate(_frontPlate, PlateCanvasFront);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_frontPlate, true);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified(); // Mark as modified when dealer position changes
        }

        // Postcode buttons
        private void PostCodeStyle_Click(object sender, RoutedEventArgs e)
        {
            // Capture the current settings
            string initialFont = _frontPlate.PostCodeFontName;
            // Same snapshot, live preview and revert flow as DealerStyle_Click, applied to the
            // postcode fields.
            double initialSize = _frontPlate.PostCodeFontSize;
            bool initialBold = _frontPlate.PostCodeFontBold;
            bool initialItalic = _frontPlate.PostCodeFontItalic;
            string initialColour = _frontPlate.PostCodeColour;

            FontPickerWindow fontDialog = new FontPickerWindow(_frontPlate, isForDealerName: false);
            fontDialog.Owner = this;
            fontDialog.Title = "Postcode Font";

            // Position the dialog away from the live preview so the plates stay visible.
            PositionFontDialogAwayFromPreview(fontDialog);

            EventHandler updateHandler = (s, args) =>
            {
                _frontPlate.PostCodeFontName = fontDialog.SelectedFontFamily;
                _rearPlate.PostCodeFontName = fontDialog.SelectedFontFamily;
                _frontPlate.PostCodeFontSize = fontDialog.SelectedFontSize;
                _rearPlate.PostCodeFontSize = fontDialog.SelectedFontSize;
                _frontPlate.PostCodeFontBold = fontDialog.SelectedFontBold;
                _rearPlate.PostCodeFontBold = fontDialog.SelectedFontBold;
                _frontPlate.PostCodeFontItalic = fontDialog.SelectedFontItalic;
                _rearPlate.PostCodeFontItalic = fontDialog.SelectedFontItalic;
                _frontPlate.PostCodeColour = fontDialog.SelectedColour;
                _rearPlate.PostCodeColour = fontDialog.SelectedColour;
                RenderPlate(_frontPlate, PlateCanvasFront);
                RenderPlate(_rearPlate, PlateCanvasRear);
                UpdateDistanceIndicators(_frontPlate, true);
                UpdateDistanceIndicators(_rearPlate, false);
            };

            fontDialog.SettingsChanged += updateHandler;
            bool result = fontDialog.ShowDialog() == true;
            fontDialog.SettingsChanged -= updateHandler;

            if (result)
            {
                // Accepted. Keep the live selection.
                MarkPairTemplateAsModified();
            }
            else
            {
                // Cancelled. Revert to the settings from before the dialog opened.
                _frontPlate.PostCodeFontName = initialFont;
                _rearPlate.PostCodeFontName = initialFont;
                _frontPlate.PostCodeFontSize = initialSize;
                _rearPlate.PostCodeFontSize = initialSize;
                _frontPlate.PostCodeFontBold = initialBold;
                _rearPlate.PostCodeFontBold = initialBold;
                _frontPlate.PostCodeFontItalic = initialItalic;
                _rearPlate.PostCodeFontItalic = initialItalic;
                _frontPlate.PostCodeColour = initialColour;
                _rearPlate.PostCodeColour = initialColour;

                RenderPlate(_frontPlate, PlateCanvasFront);
                RenderPlate(_rearPlate, PlateCanvasRear);
                UpdateDistanceIndicators(_frontPlate, true);
                UpdateDistanceIndicators(_rearPlate, false);
            }
        }

        // Moves a just-opened font dialog to whichever side of the plate preview has
        // more free space on screen, so the preview is not covered.
        private void PositionFontDialogAwayFromPreview(Window fontDialog)
        {
            // Takes the combined horizontal span of both plate previews on screen and compares the
            // free space on each side. The dialog goes 8 px beside whichever side fits it,
            // preferring the right. If neither side fits, it is pushed toward the side with more
            // room. For example, with a 0–1920 work area, previews spanning 300–1500 and a
            // 400-wide dialog, the right side has 420 free, so Left becomes 1508.
            try
            {
                // Without both preview borders nothing is moved, and the dialog keeps its own
                // startup location.
                if (FrontPlateBorder == null || RearPlateBorder == null) return;

                Point frontTopLeft = FrontPlateBorder.PointToScreen(new Point(0, 0));
                Point rearTopLeft = RearPlateBorder.PointToScreen(new Point(0, 0));
                double previewLeft = Math.Min(frontTopLeft.X, rearTopLeft.X);
                double previewRight = Math.Max(
                    frontTopLeft.X + FrontPlateBorder.ActualWidth,
                    rearTopLeft.X + RearPlateBorder.ActualWidth);

                Rect workArea = SystemParameters.WorkArea;
                double dialogWidth = fontDialog.Width;
                double dialogHeight = fontDialog.Height;

                double freeSpaceRight = workArea.Right - previewRight;
                double freeSpaceLeft = previewLeft - workArea.Left;

                // A manual startup location is required; otherwise the Left and Top set below
                // would be overridden when the dialog is shown.
                fontDialog.WindowStartupLocation = WindowStartupLocation.Manual;

                double targetLeft;
                if (freeSpaceRight >= dialogWidth)
                {
                    targetLeft = previewRight + 8;
                }
                else if (freeSpaceLeft >= dialogWidth)
                {
                    targetLeft = previewLeft - dialogWidth - 8;
                }
                else if (freeSpaceRight >= freeSpaceLeft)
                {
                    targetLeft = Math.Max(workArea.Right - dialogWidth, previewRight);
                }
                else
                {
                    targetLeft = Math.Min(workArea.Left, previewLeft - dialogWidth);
                }

                // Never let the dialog run off screen, and centre it vertically in the work area.
                targetLeft = Math.Max(workArea.Left, Math.Min(targetLeft, workArea.Right - dialogWidth));
                // Centres vertically: a 1040-high work area and a 600-high dialog put the top 220
                // below the work area's top. A dialog taller than the area is pinned to its top.
                double targetTop = workArea.Top + Math.Max(0d, (workArea.Height - dialogHeight) / 2d);

                fontDialog.Left = targetLeft;
                fontDialog.Top = targetTop;
            }
            catch (Exception ex)
            {
                // Ignore errors here, as positioning the window manually is not critical to the functionality of the app.
            }
        }

        /// <summary>
        /// Raises the postcode by one DIP step, about 0.26 mm, on both plates.
        /// </summary>
        private void PostCodeIncreaseHeight_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.PostCodeYPosition -= 1;
            _rearPlate.PostCodeYPosition -= 1;
            RenderPlate(_frontPlate, PlateCanvasFront);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_frontPlate, true);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified(); // Mark as modified when postcode position changes
        }

        private void PostCodeDecreaseHeight_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.PostCodeYPosition += 1;
            _rearPlate.PostCodeYPosition += 1;
            RenderPlate(_frontPlate, PlateCanvasFront);
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_frontPlate, true);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified(); // Mark as modified when postcode position changes
        }

        // Front Dealer Name buttons
        private void DealerIncreaseHeightFront_Click(object sender, RoutedEventArgs e)
        {
            // The per-side buttons change only the front plate. They still call
            // MarkPairTemplateAsModified because the pair snapshot includes each side's positions.
            _frontPlate.DealerYPosition -= 1;
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified();
        }

        private void DealerDecreaseHeightFront_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.DealerYPosition += 1;
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified();
        }

        // Front Postcode buttons
        private void PostCodeIncreaseHeightFront_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.PostCodeYPosition -= 1;
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified();
        }

        private void PostCodeDecreaseHeightFront_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.PostCodeYPosition += 1;
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified();
        }

        // Rear Dealer Name buttons
        private void DealerIncreaseHeightRear_Click(object sender, RoutedEventArgs e)
        {
            // Rear-only counterpart of the front position buttons.
            _rearPlate.DealerYPosition -= 1;
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified();
        }

        private void DealerDecreaseHeightRear_Click(object sender, RoutedEventArgs e)
        {
            _rearPlate.DealerYPosition += 1;
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified();
        }

        // Rear Postcode buttons
        private void PostCodeIncreaseHeightRear_Click(object sender, RoutedEventArgs e)
        {
            _rearPlate.PostCodeYPosition -= 1;
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified();
        }

        private void PostCodeDecreaseHeightRear_Click(object sender, RoutedEventArgs e)
        {
            _rearPlate.PostCodeYPosition += 1;
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified();
        }

        // Front Dealer Name buttons - coarse increment (±10)
        private void DealerIncreaseHeightFastFront_Click(object sender, RoutedEventArgs e)
        {
            // Coarse steps move the text by 10 DIP, about 2.65 mm.
            _frontPlate.DealerYPosition -= 10;
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified();
        }

        private void DealerDecreaseHeightFastFront_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.DealerYPosition += 10;
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified();
        }

        // Front Postcode buttons - coarse increment (±10)
        private void PostCodeIncreaseHeightFastFront_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.PostCodeYPosition -= 10;
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified();
        }

        private void PostCodeDecreaseHeightFastFront_Click(object sender, RoutedEventArgs e)
        {
            _frontPlate.PostCodeYPosition += 10;
            RenderPlate(_frontPlate, PlateCanvasFront);
            UpdateDistanceIndicators(_frontPlate, true);
            MarkPairTemplateAsModified();
        }

        // Rear Dealer Name buttons - coarse increment (±10)
        private void DealerIncreaseHeightFastRear_Click(object sender, RoutedEventArgs e)
        {
            _rearPlate.DealerYPosition -= 10;
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified();
        }

        private void DealerDecreaseHeightFastRear_Click(object sender, RoutedEventArgs e)
        {
            _rearPlate.DealerYPosition += 10;
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified();
        }

        // Rear Postcode buttons - coarse increment (±10)
        private void PostCodeIncreaseHeightFastRear_Click(object sender, RoutedEventArgs e)
        {
            _rearPlate.PostCodeYPosition -= 10;
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified();
        }

        private void PostCodeDecreaseHeightFastRear_Click(object sender, RoutedEventArgs e)
        {
            _rearPlate.PostCodeYPosition += 10;
            RenderPlate(_rearPlate, PlateCanvasRear);
            UpdateDistanceIndicators(_rearPlate, false);
            MarkPairTemplateAsModified();
        }

        #endregion

        #region Distance Indicators

        /// <summary>
        /// Rebuilds one side's indicator labels, its compliance issue list and its print-button
        /// styling. The registration geometry is recomputed here in millimetres from the template.
        /// The dealer and postcode distances come from the fields RenderPlate stored, so a render
        /// of this side must run first for them to be current. An exception leaves the labels and
        /// the list as far as they had got.
        /// </summary>
        private void UpdateDistanceIndicators(RegistrationPlate plate, bool isFrontPlate)
        {
            try
            {
                var dealerLabel = isFrontPlate ? FrontDealerDistanceLabel : RearDealerDistanceLabel;
                var postcodeLabel = isFrontPlate ? FrontPostcodeDistanceLabel : RearPostcodeDistanceLabel;
                var borderLabel = isFrontPlate ? FrontBorderDistanceLabel : RearBorderDistanceLabel;
                var edgeLabel = isFrontPlate ? FrontEdgeDistanceLabel : RearEdgeDistanceLabel;
                // The dealer and postcode labels are required. The border and edge labels are
                // optional and skipped when absent.
                if (dealerLabel == null || postcodeLabel == null) return;

                bool isLegal = true;

                // With no template, the labels show '--' and only missing-field issues are listed.
                // If all three fields are filled, the side counts as legal here.
                if (plate?.Plate == null)
                {
                    dealerLabel.Text = "Dealer: --";
                    dealerLabel.Foreground = System.Windows.Media.Brushes.Gray;
                    postcodeLabel.Text = "Postcode: --";
                    postcodeLabel.Foreground = System.Windows.Media.Brushes.Gray;
                    if (borderLabel != null) { borderLabel.Text = "Border: --"; borderLabel.Foreground = System.Windows.Media.Brushes.Gray; }
                    if (edgeLabel != null) { edgeLabel.Text = "Edge: --"; edgeLabel.Foreground = System.Windows.Media.Brushes.Gray; }

                    var emptyIssues = isFrontPlate ? _frontComplianceIssues : _rearComplianceIssues;
                    emptyIssues.Clear();
                    if (string.IsNullOrWhiteSpace(plate?.RegistrationNumber))
                        emptyIssues.Add("Registration number is required");
                    if (string.IsNullOrWhiteSpace(plate?.DealerName))
                        emptyIssues.Add("Dealer name is required");
                    if (string.IsNullOrWhiteSpace(plate?.Postcode))
                        emptyIssues.Add("Postcode is required");
                    UpdatePlateLegalityUI(isFrontPlate, emptyIssues.Count == 0);
                    return;
                }

                // With no registration, that issue is always listed, so the side is always shown
                // as not legal.
                if (string.IsNullOrWhiteSpace(plate.RegistrationNumber))
                {
                    dealerLabel.Text = "Dealer: --";
                    dealerLabel.Foreground = System.Windows.Media.Brushes.Gray;
                    postcodeLabel.Text = "Postcode: --";
                    postcodeLabel.Foreground = System.Windows.Media.Brushes.Gray;
                    if (borderLabel != null) { borderLabel.Text = "Border: --"; borderLabel.Foreground = System.Windows.Media.Brushes.Gray; }
                    if (edgeLabel != null) { edgeLabel.Text = "Edge: --"; edgeLabel.Foreground = System.Windows.Media.Brushes.Gray; }

                    var noRegIssues = isFrontPlate ? _frontComplianceIssues : _rearComplianceIssues;
                    noRegIssues.Clear();
                    noRegIssues.Add("Registration number is required");
                    if (string.IsNullOrWhiteSpace(plate.DealerName))
                        noRegIssues.Add("Dealer name is required");
                    if (string.IsNullOrWhiteSpace(plate.Postcode))
                        noRegIssues.Add("Postcode is required");
                    UpdatePlateLegalityUI(isFrontPlate, noRegIssues.Count == 0);
                    return;
                }

                var template = plate.Plate;
                string fontKey = template.FontName ?? "Standard";
                var (charHeightMm, charWidthMm, narrowCharWidthMm, charGapMm, spaceGapMm, lineSpacing) = GetFontSettings(fontKey);

                // Uses the same safe distance and config key as RenderPlate, so the labels and the
                // render's legality check agree.
                double safeZoneMm = 7.0;
                try
                {
                    var safeZoneStr = App.Configuration["ApiSettings:SafeZoneThreshold"];
                    if (!string.IsNullOrEmpty(safeZoneStr) && double.TryParse(safeZoneStr, out double sz))
                        safeZoneMm = sz;
                }
                catch (Exception ex)
                {
                }

                var complianceIssues = isFrontPlate ? _frontComplianceIssues : _rearComplianceIssues;
                complianceIssues.Clear();
                if (string.IsNullOrWhiteSpace(plate.DealerName))
                {
                    complianceIssues.Add("Dealer name is required");
                    isLegal = false;
                }
                if (string.IsNullOrWhiteSpace(plate.Postcode))
                {
                    complianceIssues.Add("Postcode is required");
                    isLegal = false;
                }

                // Geometry here is in millimetres, not pixels. The block is centred on the
                // template height, and each line is centred on half the template width plus the
                // flag half-offset, the same layout RenderPlate draws in pixels.
                string reg = plate.RegistrationNumber.Trim().ToUpper();
                string[] lines = template.NumberOfLines == 2 ?
                    reg.Replace(" ", "\n").Split('\n') : new[] { reg };

                double plateHeightMm = template.HeightMm;
                double totalHeightMm = (lines.Length * charHeightMm) + ((lines.Length - 1) * lineSpacing);
                double textBlockTopY = (plateHeightMm - totalHeightMm) / 2.0;
                double textBlockBottomY = textBlockTopY + totalHeightMm;

                // Half the configured flag offset, as in RenderPlate.
                double flagOffsetMm = 0;
                if (plate.HasFlag)
                {
                    try
                    {
                        var flagOffsetStr = App.Configuration["ApiSettings:FlagOffsetMM"];
                        if (!string.IsNullOrEmpty(flagOffsetStr) && double.TryParse(flagOffsetStr, out double fo))
                            flagOffsetMm = fo / 2.0;
                    }
                    catch { }
                }
                string flagPosition = plate.FlagPosition ?? "Both";

                double registrationLeft = double.MaxValue;
                double registrationRight = double.MinValue;
                // Uses the same width rules as RenderPlate's measuring loop, applied in
                // millimetres.
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    double lineWidth = 0;
                    for (int j = 0; j < line.Length; j++)
                    {
                        char c = line[j];
                        bool isLast = j == line.Length - 1;
                        char? next = isLast ? (char?)null : line[j + 1];
                        if (c == ' ')
                        {
                            lineWidth += spaceGapMm;
                        }
                        else
                        {
                            double charWidth = (c == '1' || c == 'I' || c == 'i') ? narrowCharWidthMm : charWidthMm;
                            lineWidth += charWidth;
                            if (!isLast && next != ' ')
                                lineWidth += charGapMm;
                        }
                    }

                    bool addFlagShift = false;
                    if (flagOffsetMm > 0)
                    {
                        if (lines.Length == 2)
                        {
                            if (flagPosition == "Both") addFlagShift = true;
                            else if (flagPosition == "Top" && i == 0) addFlagShift = true;
                            else if (flagPosition == "Bottom" && i == 1) addFlagShift = true;
                        }
                        else
                        {
                            addFlagShift = true;
                        }
                    }

                    // Example without a flag on a 520 mm plate: a 197 mm line spans 161.5 mm to
                    // 358.5 mm.
                    double xStart = (plate.Plate.WidthMm / 2.0) + (addFlagShift ? flagOffsetMm : 0);
                    double lineLeft = xStart - lineWidth / 2.0;
                    double lineRight = xStart + lineWidth / 2.0;

                    if (lineLeft < registrationLeft) registrationLeft = lineLeft;
                    if (lineRight > registrationRight) registrationRight = lineRight;
                }

                // The edge distance is the smallest of the four gaps between the registration
                // block and the plate's sides.
                if (edgeLabel != null)
                {
                    double edgeLeft = registrationLeft;
                    double edgeRight = plate.Plate.WidthMm - registrationRight;
                    double edgeTop = textBlockTopY;
                    double edgeBottom = plate.Plate.HeightMm - textBlockBottomY;
                    double minEdge = Math.Min(Math.Min(edgeLeft, edgeRight), Math.Min(edgeTop, edgeBottom));
                    edgeLabel.Text = $"Edge: {minEdge:F1}mm";

                    bool edgeSafe = minEdge >= safeZoneMm;
                    edgeLabel.Foreground = edgeSafe ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
                    if (!edgeSafe)
                    {
                        isLegal = false;
                        complianceIssues.Add($"Registration is too close to the plate edge ({minEdge:F1}mm, minimum {safeZoneMm}mm)");
                    }
                }

                // The border check measures to the border's inner edge: margin plus half the pen
                // width, plus the full flag offset on the left for one-line flagged plates. With 7
                // mm and 5 mm margins and a 2 mm pen, the inner edges are 8 mm in from the sides
                // and 6 mm from the top and bottom. The registration must stay at least 10 mm
                // (configurable) from them.
                if (plate.HasBorder && borderLabel != null)
                {
                    double marginXMm = 7.0;
                    double marginYMm = 5.0;
                    double borderWidthMm = plate.BorderThickness > 0 ? plate.BorderThickness : 2.0;
                    double borderSafeZoneMm = 10.0;
                    try
                    {
                        var marginXStr = App.Configuration["ApiSettings:BorderMarginXMM"];
                        if (!string.IsNullOrEmpty(marginXStr) && double.TryParse(marginXStr, out double mx)) marginXMm = mx;
                        var marginYStr = App.Configuration["ApiSettings:BorderMarginYMM"];
                        if (!string.IsNullOrEmpty(marginYStr) && double.TryParse(marginYStr, out double my)) marginYMm = my;
                        var borderSafeStr = App.Configuration["ApiSettings:BorderSafeZoneThreshold"];
                        if (!string.IsNullOrEmpty(borderSafeStr) && double.TryParse(borderSafeStr, out double bs)) borderSafeZoneMm = bs;
                    }
                    catch { }

                    double flagOffsetForBorderMm = 0;
                    if (plate.HasFlag && template.NumberOfLines == 1)
                    {
                        try
                        {
                            var flagOffsetStr = App.Configuration["ApiSettings:FlagOffsetMM"];
                            if (!string.IsNullOrEmpty(flagOffsetStr) && double.TryParse(flagOffsetStr, out double fo))
                                flagOffsetForBorderMm = fo;
                        }
                        catch { }
                    }

                    double borderPenHalfWidthMm = borderWidthMm / 2.0;
                    double borderLeft = marginXMm + flagOffsetForBorderMm + borderPenHalfWidthMm;
                    double borderRight = plate.Plate.WidthMm - marginXMm - borderPenHalfWidthMm;
                    double borderTop = marginYMm + borderPenHalfWidthMm;
                    double borderBottom = plate.Plate.HeightMm - marginYMm - borderPenHalfWidthMm;

                    double edgeDistLeft = registrationLeft - borderLeft;
                    double edgeDistRight = borderRight - registrationRight;
                    double edgeDistTop = textBlockTopY - borderTop;
                    double edgeDistBottom = borderBottom - textBlockBottomY;
                    double minBorderDist = Math.Min(Math.Min(edgeDistLeft, edgeDistRight), Math.Min(edgeDistTop, edgeDistBottom));

                    borderLabel.Text = $"Border: {minBorderDist:F1}mm";
                    bool borderSafe = minBorderDist >= borderSafeZoneMm;
                    borderLabel.Foreground = borderSafe ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
                    if (!borderSafe)
                    {
                        isLegal = false;
                        complianceIssues.Add($"Border is too close to the registration ({minBorderDist:F1}mm, minimum {borderSafeZoneMm}mm)");
                    }
                }
                else if (borderLabel != null)
                {
                    borderLabel.Text = "Border: --";
                    borderLabel.Foreground = System.Windows.Media.Brushes.Gray;
                }

                // A NaN distance means RenderPlate found the dealer name blank or has not stored a
                // value yet. The label then shows only the text height.
                double dealerDistance = isFrontPlate ? _frontDealerDistanceMm : _rearDealerDistanceMm;
                if (!string.IsNullOrWhiteSpace(plate.DealerName))
                {
                    double dealerFontSizePt = plate.DealerNameFontSize > 0 ? plate.DealerNameFontSize : 14.0;
                    // Measured ink height, not font size, is checked against the 3 to 10 mm range.
                    // The height tag is shown even when no distance is available.
                    double dealerTextHeightMm = MeasureTextHeightMm(plate.DealerName, plate.DealerNameFontName, dealerFontSizePt, plate.DealerNameFontBold, plate.DealerNameFontItalic);
                    string heightTag = $" (H:{dealerTextHeightMm:F1}mm)";

                    if (!double.IsNaN(dealerDistance))
                    {
                        dealerLabel.Text = $"Dealer: {dealerDistance:F1}mm{heightTag}";
                        bool dealerSafe = dealerDistance >= safeZoneMm;
                        dealerLabel.Foreground = dealerSafe ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
                        if (!dealerSafe)
                        {
                            isLegal = false;
                            complianceIssues.Add($"Dealer name is too close to the registration ({dealerDistance:F1}mm, minimum {safeZoneMm}mm)");
                        }
                    }
                    else
                    {
                        dealerLabel.Text = $"Dealer: --{heightTag}";
                        dealerLabel.Foreground = System.Windows.Media.Brushes.Gray;
                    }

                    // The height limits turn the label red even when the distance itself passed.
                    if (dealerTextHeightMm < 3.0)
                    {
                        isLegal = false;
                        complianceIssues.Add($"Dealer name height is too small ({dealerTextHeightMm:F1}mm, minimum 3mm)");
                        dealerLabel.Foreground = System.Windows.Media.Brushes.Red;
                    }
                    else if (dealerTextHeightMm > 10.0)
                    {
                        isLegal = false;
                        complianceIssues.Add($"Dealer name height is too large ({dealerTextHeightMm:F1}mm, maximum 10mm)");
                        dealerLabel.Foreground = System.Windows.Media.Brushes.Red;
                    }
                }
                else
                {
                    dealerLabel.Text = "Dealer: --";
                    dealerLabel.Foreground = System.Windows.Media.Brushes.Gray;
                }

                double postcodeDistance = isFrontPlate ? _frontPostcodeDistanceMm : _rearPostcodeDistanceMm;
                if (!string.IsNullOrWhiteSpace(plate.Postcode))
                {
                    double postcodeFontSizePt = plate.PostCodeFontSize > 0 ? plate.PostCodeFontSize : 14.0;
                    var postcodeLines = PostcodeLayout.Split(plate.Postcode, plate.PostCodeTwoLines);
                    // The smaller of the line heights is used. A two-line postcode therefore fails
                    // the minimum if either line is too short, but fails the maximum only when
                    // both lines exceed it.
                    double postcodeTextHeightMm = postcodeLines.Min(line => MeasureTextHeightMm(line, plate.PostCodeFontName, postcodeFontSizePt, plate.PostCodeFontBold, plate.PostCodeFontItalic));
                    string heightTag = $" (H:{postcodeTextHeightMm:F1}mm)";

                    if (!double.IsNaN(postcodeDistance))
                    {
                        postcodeLabel.Text = $"Postcode: {postcodeDistance:F1}mm{heightTag}";
                        bool postcodeSafe = postcodeDistance >= safeZoneMm;
                        postcodeLabel.Foreground = postcodeSafe ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
                        if (!postcodeSafe)
                        {
                            isLegal = false;
                            complianceIssues.Add($"Postcode is too close to the registration ({postcodeDistance:F1}mm, minimum {safeZoneMm}mm)");
                        }
                    }
                    else
                    {
                        postcodeLabel.Text = $"Postcode: --{heightTag}";
                        postcodeLabel.Foreground = System.Windows.Media.Brushes.Gray;
                    }

                    if (postcodeTextHeightMm < 3.0)
                    {
                        isLegal = false;
                        complianceIssues.Add($"Postcode height is too small ({postcodeTextHeightMm:F1}mm, minimum 3mm)");
                        postcodeLabel.Foreground = System.Windows.Media.Brushes.Red;
                    }
                    else if (postcodeTextHeightMm > 10.0)
                    {
                        isLegal = false;
                        complianceIssues.Add($"Postcode height is too large ({postcodeTextHeightMm:F1}mm, maximum 10mm)");
                        postcodeLabel.Foreground = System.Windows.Media.Brushes.Red;
                    }
                }
                else
                {
                    postcodeLabel.Text = "Postcode: --";
                    postcodeLabel.Foreground = System.Windows.Media.Brushes.Gray;
                }

                // The value computed here only styles the button and warning border. RenderPlate
                // separately folds the issue list into the flag that printing uses.
                UpdatePlateLegalityUI(isFrontPlate, isLegal);
            }
            catch (Exception ex)
            {
                // Ignore distance calculation errors
            }
        }

        /// <summary>
        /// A legal plate gets the success button colour and hides the warning border; otherwise the
        /// button takes the warning colour and the border shows. This method does not disable the
        /// button.
        /// </summary>
        private void UpdatePlateLegalityUI(bool isFrontPlate, bool isLegal)
        {
            try
            {
                var printButton = isFrontPlate ? PrintFrontButton : PrintRearButton;
                var warningBorder = isFrontPlate ? FrontPlateWarningBorder : RearPlateWarningBorder;

                if (printButton == null) return;

                if (isLegal)
                {
                    printButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                    if (warningBorder != null) warningBorder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    printButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                    if (warningBorder != null) warningBorder.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // Ignore UI update errors silently
            }
        }

        /// <summary>
        /// Each call discards the pending timer and cancels the previous token before creating new
        /// ones, so only the last input within the delay triggers a lookup.
        /// </summary>
        private void StartDebouncedRegistrationCheck(string registrationNumber)
        {
            lock (_regCheckLock)
            {
                // Disposing stops a timer that has not fired yet. Cancelling reaches a lookup that
                // has already started, because that lookup holds this token.
                _regCheckDebounceTimer?.Dispose();
                _regCheckCancellationTokenSource?.Cancel();
                _regCheckCancellationTokenSource = new CancellationTokenSource();

                // The delay defaults to 2000 ms and can be overridden by a whole-number config
                // value.
                int debounceDelayMs = 2000;
                try
                {
                    var delayStr = App.Configuration["ApiSettings:RegistrationInputFieldDebounceDelay"];
                    if (!string.IsNullOrEmpty(delayStr) && int.TryParse(delayStr, out int delay))
                        debounceDelayMs = delay;
                }
                catch (Exception ex)
                {
                }

                // A one-shot timer (Timeout.Infinite period). Its callback runs on a thread-pool
                // thread, so the lookup is moved onto the dispatcher before it touches any
                // controls. The token is this input's own, so newer input still cancels it.
                var token = _regCheckCancellationTokenSource.Token;
                _regCheckDebounceTimer = new Timer(async _ =>
                {
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        await PerformRegistrationCheck(registrationNumber, token);
                    });
                }, null, debounceDelayMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher. Cancellation is checked again after the
        /// await because newer input may have cancelled this token while the request was in flight.
        /// In that case no panel is changed and the newer lookup controls the display.
        /// </summary>
        private async Task PerformRegistrationCheck(string registrationNumber, CancellationToken cancellationToken)
        {
            try
            {
                ShowRegCheckLoadingState();
                var result = await _regCheckService.CheckRegistrationAsync(registrationNumber, cancellationToken);

                if (cancellationToken.IsCancellationRequested) return;

                if (result.IsSuccess && result.ParsedData != null)
                {
                    DisplayRegistrationCheckResults(registrationNumber, result.ParsedData.Value);
                }
                else
                {
                    // An unsuccessful result without a message shows 'Reg not found'.
                    ShowRegCheckErrorState(string.IsNullOrEmpty(result.ErrorMessage) ? "Reg not found" : result.ErrorMessage);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure shows a generic connection message instead of the exception
                // text.
                ShowRegCheckErrorState("Connection error");
            }
        }

        /// <summary>
        /// Each state method makes exactly one of the four lookup panels visible. When called off
        /// the UI thread, it re-posts itself to the dispatcher.
        /// </summary>
        private void ShowRegCheckEmptyState()
        {
            if (Dispatcher.CheckAccess())
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                ResultsPanel.Visibility = Visibility.Collapsed;
                ErrorPanel.Visibility = Visibility.Collapsed;
                EmptyPanel.Visibility = Visibility.Visible;
            }
            else
            {
                Dispatcher.InvokeAsync(ShowRegCheckEmptyState);
            }
        }

        private void ShowRegCheckLoadingState()
        {
            if (Dispatcher.CheckAccess())
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                ResultsPanel.Visibility = Visibility.Collapsed;
                ErrorPanel.Visibility = Visibility.Collapsed;
                LoadingPanel.Visibility = Visibility.Visible;
            }
            else
            {
                Dispatcher.InvokeAsync(ShowRegCheckLoadingState);
            }
        }

        private void ShowRegCheckErrorState(string errorMessage)
        {
            if (Dispatcher.CheckAccess())
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                LoadingPanel.Visibility = Visibility.Collapsed;
                ResultsPanel.Visibility = Visibility.Collapsed;
                ErrorPanel.Visibility = Visibility.Visible;
                ErrorMessageText.Text = errorMessage;
            }
            else
            {
                Dispatcher.InvokeAsync(() => ShowRegCheckErrorState(errorMessage));
            }
        }

        /// <summary>
        /// Fills the fields from the response's 'data' object, and each missing property shows '--'
        /// in gray. A property that is not a JSON string or null makes GetString throw, which
        /// switches to the error panel.
        /// </summary>
        private void DisplayRegistrationCheckResults(string registrationNumber, JsonElement data)
        {
            if (Dispatcher.CheckAccess())
            {
                try
                {
                    RegNumberDisplay.Text = registrationNumber;

                    if (data.TryGetProperty("data", out JsonElement vehicleData))
                    {
                        if (vehicleData.TryGetProperty("taxStatus", out JsonElement taxStatus))
                        {
                            TaxStatusText.Text = taxStatus.GetString() ?? "--";
                            TaxStatusText.Foreground = GetTaxStatusColor(taxStatus.GetString());
                        }
                        else
                        {
                            TaxStatusText.Text = "--";
                            TaxStatusText.Foreground = System.Windows.Media.Brushes.Gray;
                        }

                        if (vehicleData.TryGetProperty("motExpiryDate", out JsonElement motExpiry))
                        {
                            string motDateString = motExpiry.GetString() ?? "--";
                            MotExpiryText.Text = FormatVehicleDateForDisplay(motDateString);
                            MotExpiryText.Foreground = GetMotExpiryColor(motDateString);
                        }
                        else
                        {
                            MotExpiryText.Text = "--";
                            MotExpiryText.Foreground = System.Windows.Media.Brushes.Gray;
                        }

                        if (vehicleData.TryGetProperty("monthOfFirstRegistration", out JsonElement firstReg))
                        {
                            FirstRegText.Text = FormatVehicleDateForDisplay(firstReg.GetString() ?? "--");
                            FirstRegText.Foreground = System.Windows.Media.Brushes.Black;
                        }
                        else
                        {
                            FirstRegText.Text = "--";
                            FirstRegText.Foreground = System.Windows.Media.Brushes.Gray;
                        }

                        if (vehicleData.TryGetProperty("make", out JsonElement make))
                        {
                            MakeText.Text = make.GetString() ?? "--";
                            MakeText.Foreground = System.Windows.Media.Brushes.Black;
                        }
                        else
                        {
                            MakeText.Text = "--";
                            MakeText.Foreground = System.Windows.Media.Brushes.Gray;
                        }

                        if (vehicleData.TryGetProperty("colour", out JsonElement colour))
                        {
                            ColourText.Text = colour.GetString() ?? "--";
                            ColourText.Foreground = System.Windows.Media.Brushes.Black;
                        }
                        else
                        {
                            ColourText.Text = "--";
                            ColourText.Foreground = System.Windows.Media.Brushes.Gray;
                        }
                    }

                    EmptyPanel.Visibility = Visibility.Collapsed;
                    LoadingPanel.Visibility = Visibility.Collapsed;
                    ErrorPanel.Visibility = Visibility.Collapsed;
                    ResultsPanel.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    ShowRegCheckErrorState("Data parsing error");
                }
            }
            else
            {
                Dispatcher.InvokeAsync(() => DisplayRegistrationCheckResults(registrationNumber, data));
            }
        }

        /// <summary>
        /// Formats API dates for display: yyyy-MM-dd becomes dd/MM/yyyy and yyyy-MM becomes
        /// MM/yyyy. Anything else, including '--', is returned unchanged and untrimmed. Blank input
        /// gives '--'.
        /// </summary>
        private static string FormatVehicleDateForDisplay(string apiDate)
        {
            if (string.IsNullOrWhiteSpace(apiDate)) return "--";
            var trimmed = apiDate.Trim();
            if (DateTime.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fullDate))
                return fullDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            if (DateTime.TryParseExact(trimmed, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var monthDate))
                return monthDate.ToString("MM/yyyy", CultureInfo.InvariantCulture);
            return apiDate;
        }

        /// <summary>
        /// Case-insensitive match on the three known statuses. Null or any other value gets the
        /// neutral gray.
        /// </summary>
        private SolidColorBrush GetTaxStatusColor(string taxStatus)
        {
            return taxStatus?.ToLower() switch
            {
                "taxed" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94)),
                "untaxed" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)),
                "sorn" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)),
                _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128))
            };
        }

        /// <summary>
        /// Colours by whole days remaining from now: a negative count uses the untaxed colour, 0 to
        /// 30 days the SORN colour, and more than 30 the taxed colour. TimeSpan.Days truncates, so
        /// an expiry less than a day in the past still gives 0. The raw API string is parsed in the
        /// current culture, and a value that fails to parse gets gray.
        /// </summary>
        private SolidColorBrush GetMotExpiryColor(string motDate)
        {
            if (string.IsNullOrEmpty(motDate) || motDate == "--")
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));

            try
            {
                if (DateTime.TryParse(motDate, out DateTime expiryDate))
                {
                    int daysUntilExpiry = (expiryDate - DateTime.Now).Days;

                    if (daysUntilExpiry < 0)
                        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                    else if (daysUntilExpiry <= 30)
                        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                    else
                        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
                }
            }
            catch { }

            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));
        }


        /// <summary>
        /// Stops both timers and cancels any pending lookup before closing the showroom screen. A
        /// timer callback that is already running can still finish after Dispose.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Clean up timers and cancellation tokens
            _regCheckDebounceTimer?.Dispose();
            _regCheckCancellationTokenSource?.Cancel();
            _regCheckCancellationTokenSource?.Dispose();
            _regCheckService?.Dispose();
            _printCountSyncTimer?.Dispose();

            ScreenSwitcher.CloseShowroom();

            base.OnClosed(e);
        }

        /// <summary>
        /// Ticks on thread-pool threads every 30 seconds, the first one 30 seconds after start. The
        /// async lambda is fire-and-forget, so SyncPrintCountToServer has to catch its own
        /// exceptions.
        /// </summary>
        private void StartPrintCountSyncTimer()
        {
            _printCountSyncTimer = new Timer(async _ => await SyncPrintCountToServer(), null,
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Uploads the print jobs InsertPrintJob recorded and marks exactly those Ids as synced,
        /// but only after the server reports success. Any failure leaves them unsynced for the next
        /// tick. Without a stored access token nothing is sent.
        /// </summary>
        private async Task SyncPrintCountToServer()
        {
            try
            {
                // Only sync while logged in
                if (string.IsNullOrEmpty(_db.GetAppSetting("access_token"))) return;

                var unsyncedJobs = _db.GetUnsyncedPrintJobs();
                if (unsyncedJobs.Count == 0) return;

                using (var apiService = new ApiService())
                {
                    var result = await apiService.SyncPrintCountAsync(unsyncedJobs);
                    if (result.IsSuccess)
                    {
                        _db.MarkPrintJobsSynced(unsyncedJobs.Select(j => j.Id).ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail, will retry on next timer tick
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Finds a text's real ink by drawing it black on white at 300 DPI and scanning pixel rows.
        /// The first and last rows with any colour channel below 250 bound the glyphs. Returns (0,
        /// 0) for blank text or a drawing with no ink. If anything throws, it returns 70% and 20%
        /// of the em size in millimetres, about (3.46, 0.99) at 14 pt.
        /// </summary>
        private (double InkHeight, double InkHeightOffset) MeasureTextInkBounds(string text, string fontFamilyName, double fontSizePt, bool bold = false, bool italic = false)
        {
            if (string.IsNullOrWhiteSpace(text))
                return (0, 0);

            float sizeMm = (float)(fontSizePt * 0.352778);
            FontStyle style = System.Drawing.FontStyle.Regular;
            if (bold) style |= System.Drawing.FontStyle.Bold;
            if (italic) style |= System.Drawing.FontStyle.Italic;

            try
            {
                using var font = new Font(fontFamilyName ?? "Arial", sizeMm, style, GraphicsUnit.Millimeter);
                using var temp = new Bitmap(1, 1);
                temp.SetResolution(300f, 300f);
                using (var g = Graphics.FromImage(temp))
                {
                    g.PageUnit = GraphicsUnit.Millimeter;
                    var size = g.MeasureString(text, font);
                    // The bitmap size is the GDI+ measured size in 300-DPI pixels plus 4 px of
                    // slack. For example, 10 mm × 5 mm becomes 123 × 64 px.
                    int w = Math.Max(1, (int)Math.Ceiling(size.Width * 300f / 25.4f) + 4);
                    int h = Math.Max(1, (int)Math.Ceiling(size.Height * 300f / 25.4f) + 4);

                    using (var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        bmp.SetResolution(300f, 300f);
                        using (var gg = Graphics.FromImage(bmp))
                        {
                            gg.PageUnit = GraphicsUnit.Millimeter;
                            gg.Clear(System.Drawing.Color.White);
                            gg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                            gg.DrawString(text, font, System.Drawing.Brushes.Black, 0, 0);
                        }

                        var rect = new Rectangle(0, 0, w, h);
                        // The pixel data is copied into a managed array and unlocked straight
                        // away. Rows are stride bytes apart, which can be more than width × 4.
                        var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp.PixelFormat);
                        int stride = data.Stride;
                        int bytesPerPixel = 4;
                        byte[] buffer = new byte[stride * h];
                        Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                        bmp.UnlockBits(data);

                        bool RowHasInk(int row)
                        {
                            int rowOffset = row * stride;
                            for (int px = 0; px < w; px++)
                            {
                                int idx = rowOffset + px * bytesPerPixel;
                                // A 32bpp ARGB bitmap stores each pixel's bytes as blue, green,
                                // red, alpha, so the first three bytes are the colour channels.
                                // Anti-aliased edges below 250 count as ink.
                                if (buffer[idx + 0] < 250 || buffer[idx + 1] < 250 || buffer[idx + 2] < 250)
                                    return true;
                            }
                            return false;
                        }

                        int inkTop = -1, inkBottom = -1;

                        for (int py = 0; py < h && inkTop < 0; py++)
                        {
                            if (RowHasInk(py))
                                inkTop = py;
                        }

                        if (inkTop < 0)
                            return (0, 0);

                        // The upward scan stops at inkTop, so a single ink row gives a height of
                        // one pixel, about 0.085 mm.
                        for (int py = h - 1; py >= inkTop && inkBottom < 0; py--)
                        {
                            if (RowHasInk(py))
                                inkBottom = py;
                        }

                        // The first value is the vertical ink extent, and the
                        // second is the ink's distance below the text box top. Example: ink on
                        // rows 40 to 99 gives 60 / 300 × 25.4 = 5.08 mm of height, offset 3.39 mm.
                        double inkHeightMm = (inkBottom - inkTop + 1) / 300.0 * 25.4f;
                        double inkOffsetMm = inkTop / 300.0 * 25.4f;

                        return (inkHeightMm, inkOffsetMm);
                    }
                }
            }
            catch (Exception ex)
            {
                return (sizeMm * 0.7, sizeMm * 0.2);
            }
        }
                    

        /// <summary>
        /// Returns only the ink height, which the 3 to 10 mm checks use.
        /// </summary>
        private double MeasureTextHeightMm(string text, string fontFamilyName, double fontSizePt, bool bold = false, bool italic = false)
        {
            return MeasureTextInkBounds(text, fontFamilyName, fontSizePt, bold, italic).InkHeight;
        }

        /// <summary>
        /// Only 'Motorcycle', in any case, selects its own config section; every other font name,
        /// including null, reads the 'Standard' section. Each value falls back to its default on
        /// its own when missing or unparseable in the current culture.
        /// </summary>
        private (double charHeightMm, double charWidthMm, double narrowCharWidthMm, double charGapMm, double spaceGapMm, double lineSpacing) GetFontSettings(string fontName)
        {
            // Default fallback values
            double charHeightMm = 79;
            double charWidthMm = 50;
            double narrowCharWidthMm = 14;
            double charGapMm = 11;
            double spaceGapMm = 33;
            double lineSpacing = 19;

            // Determine config section: "Motorcycle" if font is motorcycle, otherwise "Standard"
            string fontKey = (fontName != null && fontName.Equals("Motorcycle", StringComparison.OrdinalIgnoreCase))
                            ? "Motorcycle"
                            : "Standard";

            try
            {
                // Read each setting from config using the fontKey section
                var heightStr = App.Configuration[$"FontSettings:{fontKey}:CharacterHeightMM"];
                if (!string.IsNullOrEmpty(heightStr) && double.TryParse(heightStr, out var height))
                    charHeightMm = height;

                var widthStr = App.Configuration[$"FontSettings:{fontKey}:CharacterWidthMM"];
                if (!string.IsNullOrEmpty(widthStr) && double.TryParse(widthStr, out var width))
                    charWidthMm = width;

                var narrowStr = App.Configuration[$"FontSettings:{fontKey}:NarrowCharacterWidthMM"];
                if (!string.IsNullOrEmpty(narrowStr) && double.TryParse(narrowStr, out var narrow))
                    narrowCharWidthMm = narrow;

                var gapStr = App.Configuration[$"FontSettings:{fontKey}:CharacterGapMM"];
                if (!string.IsNullOrEmpty(gapStr) && double.TryParse(gapStr, out var gap))
                    charGapMm = gap;

                var spaceStr = App.Configuration[$"FontSettings:{fontKey}:SpaceGapMM"];
                if (!string.IsNullOrEmpty(spaceStr) && double.TryParse(spaceStr, out var space))
                    spaceGapMm = space;

                var lineSpacingStr = App.Configuration[$"FontSettings:{fontKey}:LineSpacing"];
                if (!string.IsNullOrEmpty(lineSpacingStr) && double.TryParse(lineSpacingStr, out var linespacing))
                    lineSpacing = linespacing;
            }
            catch (Exception ex)
            {
                // If something wrong, fallback to defaults silently
            }

            return (charHeightMm, charWidthMm, narrowCharWidthMm, charGapMm, spaceGapMm, lineSpacing);
        }

        /// <summary>
        /// Each side remembers its own printer. These handlers are attached only after LoadPrinters
        /// has set the initial selection.
        /// </summary>
        private void PrinterSelectorFront_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PrinterSelectorFront.SelectedItem is Printer selectedPrinter)
            {
                _db.SetLastSelectedPrinter("Front", selectedPrinter.Id);
            }
        }

        private void PrinterSelectorRear_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PrinterSelectorRear.SelectedItem is Printer selectedPrinter)
            {
                _db.SetLastSelectedPrinter("Rear", selectedPrinter.Id);
            }
        }

        #endregion

        #region Custom Plate Sizes

        /// <summary>
        /// The template lists are refreshed each time the dialog reports a change, while it is
        /// still open.
        /// </summary>
        private void MenuManageCustomSizes_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ManageCustomSizesDialog
            {
                Owner = this
            };

            dialog.CustomSizesChanged += (s, args) =>
            {
                RefreshPlateTemplateDropdowns();
            };

            dialog.ShowDialog();
        }

        /// <summary>
        /// New template objects replace the old ones, so each side's selection is restored by Id. A
        /// template that no longer exists falls back to the first entry, and a side that had no
        /// selection stays without one.
        /// </summary>
        private void RefreshPlateTemplateDropdowns()
        {
            // Store current selections
            var currentFrontSelection = PlateTemplateSelectorFront.SelectedItem as PlateTemplate;
            var currentRearSelection = PlateTemplateSelectorRear.SelectedItem as PlateTemplate;

            // Reload templates
            _templates = PlateTemplateOrdering.OrderForDropdown(_db.GetAllPlateTemplates());
            PlateTemplateSelectorFront.ItemsSource = _templates;
            PlateTemplateSelectorRear.ItemsSource = _templates;

            // Restore selections if they still exist
            if (currentFrontSelection != null)
            {
                var matchingFront = _templates.FirstOrDefault(t => t.Id == currentFrontSelection.Id);
                if (matchingFront != null)
                {
                    PlateTemplateSelectorFront.SelectedItem = matchingFront;
                }
                else if (_templates.Any())
                {
                    // The current template was deleted, select the first available
                    PlateTemplateSelectorFront.SelectedIndex = 0;
                }
            }

            if (currentRearSelection != null)
            {
                var matchingRear = _templates.FirstOrDefault(t => t.Id == currentRearSelection.Id);
                if (matchingRear != null)
                {
                    PlateTemplateSelectorRear.SelectedItem = matchingRear;
                }
                else if (_templates.Any())
                {
                    // The current template was deleted, select the first available
                    PlateTemplateSelectorRear.SelectedIndex = 0;
                }
            }
        }

        #endregion

        /// <summary>Hosts the living DrawingVisual inside a FrameworkElement visual tree.</summary>
        private class DrawingVisualHost : FrameworkElement
        {
            /// <summary>
            /// A DrawingVisual is not a UIElement and cannot be added to a Canvas directly, so this
            /// element registers it as its only visual and logical child. WPF renders it through
            /// the two overrides below, and GetVisualChild ignores the index because there is
            /// exactly one child.
            /// </summary>
            private readonly System.Windows.Media.Visual _visual;

            public DrawingVisualHost(System.Windows.Media.Visual visual)
            {
                _visual = visual;
                AddVisualChild(_visual);
                AddLogicalChild(_visual);
            }

            protected override int VisualChildrenCount => 1;
            protected override System.Windows.Media.Visual GetVisualChild(int index) => _visual;
        }
    }
}
