using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using BRIREREL.Controls;
using BRIREREL.Helpers;
using BRIREREL.Models.Showroom;
using BRIREREL.Services;

namespace BRIREREL
{
    public partial class ShowroomWindow : Window
    {
        private readonly DatabaseService _db = new DatabaseService();

        private readonly ShowroomImageStore _images;
        private readonly ShowroomInlineTextEditor _textEditor;

        /// Saves go to this PC's database, so the smaller limit only applies to what is sent
        /// to the server.
        public const int SyncLimitBytes = 2 * 1024 * 1024;
        public const int SaveLimitBytes = 8 * 1024 * 1024;

        private bool _syncingTool;
        private bool _dirty;

        /// True when there are unsaved changes the background copy has not caught up with yet.
        private bool _draftStale;

        /// Counts retry ticks so a full server check only happens occasionally.
        private int _retryTicks;

        /// Set when the app itself is exiting, as opposed to the user pressing Cancel.
        private bool _exiting;

        /// <summary>
        /// Both are DispatcherTimers, so their ticks run on the UI thread: a draft every 20 seconds
        /// and a sync check every two minutes.
        /// </summary>
        private readonly DispatcherTimer _draftTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        private readonly DispatcherTimer _retryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        private readonly HashSet<string> _warnedTooBigToSync = new HashSet<string>();

        /// True while a sync is running, so a second one cannot start on top of it.
        private bool _syncing;

        /// A sync was requested while one was already running; run one more when it finishes.
        private bool _syncAgain;

        /// Prints from the sign designer are not counted towards print usage.
        private static readonly bool CountPrintsTowardsUsage = false;

        public ShowroomWindow()
        {
            InitializeComponent();

            _images = new ShowroomImageStore(_db, null);
            _textEditor = new ShowroomInlineTextEditor(DesignSurface, EditorLayer);
            DesignSurface.ImageResolver = hash => _images.Load(hash);

            // Decided once, at construction. SyncAvailable treats missing user details or an unset
            // flag as available; only an explicit false hides the button.
            SyncButton.Visibility = SyncAvailable ? Visibility.Visible : Visibility.Collapsed;
            TopRuler.Attach(DesignSurface, CanvasScroll);
            LeftRuler.Attach(DesignSurface, CanvasScroll);
            PropertiesPanel.Attach(DesignSurface);

            try
            {
                CompanyLogoImage.Source = CompanyLogoHelper.LoadLogo();
            }
            catch (Exception)
            {
                // No logo is not fatal.
            }

            MerchantButtons.Fill(CustomButtonsPanel,
                (Style)FindResource("LegalSecondaryButton"), _db);

            LayersPanel.Attach(DesignSurface);
            DesignSurface.SelectionChanged += (s, e) => UpdateStatus();
            // Both flags are set, so the draft timer writes a copy within 20 seconds.
            DesignSurface.DocumentChanged += (s, e) =>
            {
                _dirty = true;
                _draftStale = true;
                UpdateStatus();
            };

            _draftTimer.Tick += (s, e) => SaveDraft();
            _draftTimer.Start();

            _retryTimer.Tick += (s, e) => RetrySync();
            _retryTimer.Start();

            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;

            DesignSurface.ElementsChanging += (s, e) => UpdateStatus();
            DesignSurface.ToolChanged += DesignSurface_ToolChanged;

            DesignSurface.ImagesRequested += (s, e) => ImportAndAdd(e.Paths, e.Bitmap, e.CentreMm);
            DesignSurface.CropModeChanged += (s, e) => UpdateStatus();
            DesignSurface.LimitReached += (s, message) =>
                MessageBox.Show(this, message, "Signs", MessageBoxButton.OK, MessageBoxImage.Information);

            DesignSurface.PanRequested += (s, delta) =>
            {
                // Subtracting the delta makes the design follow the pointer: a drag 30 to the
                // right scrolls the view 30 to the left.
                CanvasScroll.ScrollToHorizontalOffset(CanvasScroll.HorizontalOffset - delta.X);
                CanvasScroll.ScrollToVerticalOffset(CanvasScroll.VerticalOffset - delta.Y);
            };

            DesignSurface.TextEditRequested += (s, text) =>
            {
                // Edit on the design itself. Only fall back to the properties panel box if the
                // text is somehow not on screen yet.
                if (!_textEditor.Begin(text))
                {
                    PropertiesPanel.FocusTextEditor();
                }
            };

            PreviewKeyDown += Window_PreviewKeyDown;
            Closing += Window_Closing;

            // A change made while text is being edited on the design counts as unsaved work too.
            DesignSurface.ElementsChanging += (s, e) =>
            {
                if (!_textEditor.IsEditing)
                {
                    return;
                }
                _dirty = true;
                _draftStale = true;
            };

            App.EmergencySave += OnEmergencySave;

            Loaded += async (s, e) =>
            {
                try
                {
                    // Work that was never saved, for example because the app closed unexpectedly, takes
                    // priority over asking what to open.
                    bool recovered = OfferDraftRecovery();

                    // Sends anything saved while offline before the list is read, so a design made here
                    // is part of it and everything is up to date. The wait is capped because a quick
                    // page turn is better than a slow first screen, and the sync carries on in the
                    // background if it runs long.
                    if (SyncAvailable)
                    {
                        // Started before the wait so that it keeps running past the three seconds.
                        // With a recovered draft no list is read, so there is no wait at all.
                        var syncTask = SyncAsync();
                        if (!recovered)
                        {
                            await Task.WhenAny(syncTask, Task.Delay(3000));
                        }
                    }

                    bool gotDesign = recovered || ChooseDesign();

                    // Whatever turned up first is already on screen; anything newer from another PC
                    // arrives a moment later without losing work being done here.
                    _ = SyncAsync();

                    // This Close is cancelled by Window_Closing unless the app is exiting, so it
                    // moves to the plates screen.
                    if (!gotDesign)
                    {
                        Close();
                        return;
                    }
                    DesignSurface.Focus();
                }
                catch (Exception ex)
                {
                    Log("Showroom could not start: " + ex.Message, "Error", ex);
                    MessageBox.Show(this, "The sign designer could not open: " + ex.Message,
                        "Signs", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                }
            };
        }

        /// Writes to the app log, swallowing any failure so the designer keeps working.
        private void Log(string message, string level, Exception ex = null)
        {
            // ToString keeps the exception's stack trace in the log, not just its message.
            try { _db.WriteLog(message, level, "Showroom", ex != null ? ex.ToString() : null); }
            catch (Exception) { }
        }

        /// Called when the app itself is shutting down unexpectedly, so unsaved changes survive.
        private void OnEmergencySave(object sender, EventArgs e)
        {
            ShowroomDocument current = DesignSurface.Document;
            // A text edit in progress counts even when _dirty has not been set.
            if (current == null || (!_dirty && !_textEditor.IsEditing))
            {
                return;
            }
            try
            {
                _db.SaveShowroomDraft(current);
                // Failures are swallowed, and the stale flag then stays set.
                _draftStale = false;
            }
            catch (Exception)
            {
                // The app is going down regardless; never stop it from doing so.
            }
        }

        private void BackToPlates_Click(object sender, RoutedEventArgs e)
        {
            ScreenSwitcher.ShowPlates();
        }

        /// True when there are unsaved changes to an open design.
        public bool HasUnsavedChanges => _dirty && DesignSurface.Document != null;

        /// Called just before this screen is hidden behind another, so unsaved changes get an
        /// automatic copy.
        public void PrepareToHide()
        {
            try
            {
                // Ending the text edit first puts typed text into the document before the
                // automatic copy is written.
                _textEditor.End();
                SaveDraft();
            }
            catch (Exception ex)
            {
                Log("Showroom could not prepare to hide: " + ex.Message, "Warning", ex);
            }
        }

        /// Confirms leaving with unsaved changes, for the app itself rather than for switching
        /// screens inside it. True when it is safe to go ahead.
        public bool ConfirmExit()
        {
            // Ending the text edit first lets text typed so far count as unsaved work.
            _textEditor.End();
            return ConfirmDiscard();
        }

        /// Shuts the designer down for real when the app is going away.
        public void CloseForExit()
        {
            _exiting = true;
            Close();
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscard())
            {
                return;
            }
            StartNewDesign();
            DesignSurface.Focus();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscard())
            {
                return;
            }
            ChooseDesign();
            _ = SyncAsync();
            DesignSurface.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Save();
            DesignSurface.Focus();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview pass, so it also saves while a focused child control would
            // otherwise take the key. The modifiers must be exactly Ctrl, so Ctrl+Shift+S does
            // nothing here.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Save();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ScreenSwitcher.ShowPlates();
                e.Handled = true;
            }
        }

        /// Sync is switched off entirely when the showroom is not enabled for this account.
        private bool SyncAvailable => _db.GetUserDetailsObject()?.ShowroomEnabled != false;

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // _exiting is only set by CloseForExit. Every other Close, including the ones in
            // Loaded when no design is chosen or startup fails, ends up here and switches to the
            // plates screen instead.
            if (!_exiting)
            {
                // Cancel rather than Close: the window is cached, so closing it would destroy it.
                e.Cancel = true;
                ScreenSwitcher.ShowPlates();
                return;
            }

            _draftTimer.Stop();
            _retryTimer.Stop();
            // These handlers are dropped only on a real exit. A cancelled close keeps the window
            // for reuse, and it still needs them.
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
            App.EmergencySave -= OnEmergencySave;
        }

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable)
            {
                return;
            }

            // Windows reports the network a moment before it can actually reach anywhere.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await Task.Delay(3000);
                    if (_db.CountShowroomDesignsNeedingSync() > 0)
                    {
                        await SyncAsync();
                    }
                }
                catch (Exception ex)
                {
                    Log("Showroom could not sync after the connection came back: " + ex.Message, "Warning", ex);
                }
            });
        }

        /// Catches anything that could not be sent at the time, for example an edit made just
        /// before the network went. Cheap when there is nothing to do.
        private void RetrySync()
        {
            _retryTicks++;
            try
            {
                // The common case is a cheap local count; going online checks whether
                // another PC has anything newer, which matters after a next-day handover.
                if (_db.CountShowroomDesignsNeedingSync() > 0 || _retryTicks % 5 == 0)
                {
                    _ = SyncAsync();
                }
            }
            catch (Exception ex)
            {
                Log("Showroom could not check for designs to send: " + ex.Message, "Warning", ex);
            }
        }

        /// Writes an automatic copy of unsaved changes.
        private void SaveDraft()
        {
            ShowroomDocument current = DesignSurface.Document;
            // Skipped when nothing has changed since the last automatic copy, so a 20-second tick
            // with no edits writes nothing.
            if (current == null || !_dirty || !_draftStale)
            {
                return;
            }
            try
            {
                _db.SaveShowroomDraft(current);
                _draftStale = false;
            }
            catch (Exception ex)
            {
                Log("Showroom could not write an automatic copy: " + ex.Message, "Warning", ex);
            }
        }

        /// Checks for work that was never saved last time, and offers to bring it back.
        /// True when one was opened.
        private bool OfferDraftRecovery()
        {
            List<ShowroomDraftSummary> drafts;
            try
            {
                drafts = _db.GetShowroomDrafts();
            }
            catch (Exception ex)
            {
                Log("Showroom could not look for unsaved work: " + ex.Message, "Warning", ex);
                return false;
            }

            foreach (ShowroomDraftSummary summary in drafts)
            {
                MessageBoxResult answer = MessageBox.Show(this,
                    "The sign designer found changes to \"" + summary.Name + "\" that were never saved " +
                    "(" + summary.SavedAt.ToLocalTime().ToString("g") + "), for example because the app closed " +
                    "unexpectedly.\n\nOpen them again?",
                    "Recover unsaved work", MessageBoxButton.YesNo, MessageBoxImage.Question);

                // Answering No deletes that draft so it is not offered again.
                if (answer != MessageBoxResult.Yes)
                {
                    TryDeleteDraft(summary.Guid);
                    continue;
                }

                ShowroomDocument recovered = null;
                try { recovered = _db.LoadShowroomDraft(summary.Guid); }
                catch (Exception ex) { Log("Showroom could not read unsaved work \"" + summary.Name + "\": " + ex.Message, "Error", ex); }

                // A draft that cannot be loaded is kept, and the loop moves on to the next one.
                if (recovered == null)
                {
                    MessageBox.Show(this, "The unsaved changes to \"" + summary.Name + "\" could not be opened. " +
                        "They have been kept, not deleted, so they can still be recovered.",
                        "Recover unsaved work", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }

                SetDocument(recovered);
                // Still unsaved, but the automatic copy already holds it.
                _dirty = true;
                _draftStale = false;
                UpdateStatus();
                // The first draft opened ends the loop. Any later drafts stay stored and are not
                // asked about now.
                return true;
            }

            return false;
        }

        private void TryDeleteDraft(string guid)
        {
            try { _db.DeleteShowroomDraft(guid); }
            catch (Exception ex) { Log("Showroom could not remove an automatic copy: " + ex.Message, "Warning", ex); }
        }

        private void SaveCopy_Click(object sender, RoutedEventArgs e)
        {
            _textEditor.End();
            ShowroomDocument current = DesignSurface.Document;
            if (current == null)
            {
                return;
            }

            string name = PromptDialog.Ask(this, "Save a copy", "Name for the copy:", current.Name + " (copy)", 120, false, null);
            if (name == null)
            {
                return;
            }

            ShowroomDocument copy;
            try
            {
                copy = Snapshot(current);
                // A new Guid keeps the copy apart from the original's saved record and from its
                // draft.
                copy.Guid = Guid.NewGuid().ToString();
                copy.Name = name;
                if (!CheckSaveSize(copy, "Save a copy"))
                {
                    return;
                }
                _db.SaveShowroomDesign(copy);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The copy could not be saved: " + ex.Message, "Save a copy",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The changes now live in the copy, so the automatic copy of the original is no longer needed.
            TryDeleteDraft(current.Guid);
            // From here on, edits go to the copy, and the original stays as it was last saved.
            SetDocument(copy);
            _ = SyncAsync();
            DesignSurface.Focus();
        }

        /// Writes the design to the local database. True when it worked.
        private bool Save()
        {
            _textEditor.End();
            ShowroomDocument current = DesignSurface.Document;
            if (current == null)
            {
                // With no design there is nothing to lose, so callers such as ConfirmDiscard go
                // ahead.
                return true;
            }
            try
            {
                if (!CheckSaveSize(current, "Save design"))
                {
                    return false;
                }
                _db.SaveShowroomDesign(current);
            }
            catch (Exception ex)
            {
                Log("Showroom could not save \"" + current.Name + "\": " + ex.Message, "Error", ex);
                MessageBox.Show(this, "The design could not be saved: " + ex.Message, "Save design",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // The flags clear only after the database write succeeded. A failed save leaves the
            // changes marked unsaved and the draft in place.
            _dirty = false;
            _draftStale = false;
            TryDeleteDraft(current.Guid);
            UpdateStatus();
            _ = SyncAsync();
            return true;
        }

        /// True when the design is small enough to save. Too large is refused outright.
        private bool CheckSaveSize(ShowroomDocument doc, string title)
        {
            // Measured as UTF-8 bytes of the JSON, so accented text counts more than one byte per
            // character. The limits are 2,097,152 bytes to sync and 8,388,608 bytes to save.
            int bytes = Encoding.UTF8.GetByteCount(doc.ToJson());
            if (bytes > SaveLimitBytes)
            {
                // Integer division rounds down, so 9,000,000 bytes is shown as 8 MB.
                MessageBox.Show(this, "This design is too large to save (" + (bytes / 1024 / 1024) + " MB). " +
                    "Remove some elements and try again.",
                    title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // Add returns false for a Guid already warned about, so each design warns once per
            // window lifetime. A saved copy gets a new Guid and is warned about again.
            if (bytes > SyncLimitBytes && _warnedTooBigToSync.Add(doc.Guid))
            {
                // Warned about once per design rather than on every save.
                MessageBox.Show(this, "This design is larger than the server accepts, so it will be saved on " +
                    "this PC but will not sync to your other PCs. Pictures do not count towards this; very " +
                    "many elements do.",
                    title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return true;
        }

        /// True when it is safe to go ahead regardless of unsaved changes.
        private bool ConfirmDiscard()
        {
            ShowroomDocument current = DesignSurface.Document;
            if (!_dirty || current == null)
            {
                return true;
            }

            MessageBoxResult result = MessageBox.Show(this,
                "Save changes to \"" + current.Name + "\"?",
                "Signs", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                return Save();
            }
            if (result == MessageBoxResult.No)
            {
                return DiscardChanges(current);
            }
            // Cancel, or closing the box, leaves the current design untouched.
            return false;
        }

        /// Called when unsaved changes are thrown away, so they are not offered back next time too.
        private bool DiscardChanges(ShowroomDocument doc)
        {
            TryDeleteDraft(doc.Guid);
            _draftStale = false;
            return true;
        }

        /// Puts a document on screen as the designer expects from a fresh load.
        private void SetDocument(ShowroomDocument doc)
        {
            // Any text edit is ended while the old document is still the one on screen.
            _textEditor.End();
            DesignSurface.Document = doc;
            _dirty = false;
            _draftStale = false;
            FitToView();
            UpdateStatus();

            // Better told as soon as the design opens than discovered at print time.
            WarnAboutMissingFonts(doc);
        }

        /// Says which of a design's fonts this PC does not have; those are shown in a stand-in font.
        private void WarnAboutMissingFonts(ShowroomDocument doc)
        {
            List<string> missing = ShowroomFonts.Missing(doc);
            if (missing.Count > 0)
            {
                // Nothing is written when no fonts are missing, so any earlier activity text
                // stays.
                ActivityText.Text = "Not on this PC (shown in a stand-in font): " +
                    string.Join(", ", missing);
            }
        }

        /// True when a new design was created; false when the window was simply closed.
        private bool StartNewDesign()
        {
            var dialog = new NewShowroomDialog { Owner = this };
            // A cancelled dialog, or one with no result, leaves the current design on screen.
            if (dialog.ShowDialog() != true || dialog.Result == null)
            {
                return false;
            }
            SetDocument(dialog.Result);

            // On screen, but not in the list until it is saved.
            if (dialog.ChosenSign != null)
            {
                _dirty = true;
                UpdateStatus();
            }
            return true;
        }

        /// Asks which design to work on. True when one was opened or a new one created.
        private bool ChooseDesign()
        {
            // With none at all, asking which one there is to pick is just a needless step.
            if (_db.GetShowroomDesigns().Count == 0)
            {
                return StartNewDesign();
            }

            var dialog = new OpenShowroomDialog(_db) { Owner = this };
            // Cancelling returns false; at startup, the caller then closes the screen.
            if (dialog.ShowDialog() != true)
            {
                return false;
            }
            if (dialog.WantsNewDesign)
            {
                return StartNewDesign();
            }

            ShowroomDocument doc = null;
            try
            {
                if (dialog.SelectedGuid != null)
                {
                    doc = _db.LoadShowroomDesign(dialog.SelectedGuid);
                }
            }
            catch (Exception ex)
            {
                Log("Showroom could not open a design: " + ex.Message, "Error", ex);
            }
            // A missing SelectedGuid gets the same message as a failed load, and the current
            // design stays.
            if (doc == null)
            {
                MessageBox.Show(this, "That design could not be opened.", "Open design",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            SetDocument(doc);
            return true;
        }

        private void Sync_Click(object sender, RoutedEventArgs e)
        {
            _ = SyncAsync();
            DesignSurface.Focus();
        }

        /// Runs a sync in the background and reports when it finishes. Safe to call at any
        /// time; a second call while one is running runs once more afterwards.
        private async Task SyncAsync()
        {
            // A failure anywhere in the sync is logged and reported rather than left unobserved.
            try
            {
                await SyncCoreAsync();
            }
            catch (Exception ex)
            {
                Log("Showroom sync failed unexpectedly: " + ex.Message, "Error", ex);
                SyncText.Text = "Sync failed";
            }
        }

        private async Task SyncCoreAsync()
        {
            if (!SyncAvailable)
            {
                return;
            }
            // _syncing is read and set on the UI thread with no await in between, so two callers
            // cannot both get past this check. Any number of requests during one sync collapse
            // into a single rerun.
            if (_syncing)
            {
                _syncAgain = true;
                return;
            }

            _syncing = true;
            SyncButton.IsEnabled = false;
            SyncText.Text = "Syncing...";

            ShowroomSyncResult result = null;
            try
            {
                // Awaiting from the UI thread resumes here on the UI thread, so the finally block
                // and what follows can touch controls directly.
                result = await Task.Run(async () =>
                {
                    // Its own client instance, disposed when the sync finishes.
                    using var client = new ShowroomApiClient();
                    var sync = new ShowroomSyncService(_db, _images, client);
                    return await sync.SyncAsync();
                });
            }
            catch (Exception ex)
            {
                Log("Showroom sync failed unexpectedly: " + ex.Message, "Error", ex);
                SyncText.Text = "Sync failed";
            }
            finally
            {
                _syncing = false;
                SyncButton.IsEnabled = true;
            }

            if (result != null)
            {
                ShowSyncResult(result);
            }
            // Checked only after _syncing is cleared, so the rerun is not turned away as a
            // duplicate of the sync that just ended.
            if (_syncAgain)
            {
                _syncAgain = false;
                await SyncCoreAsync();
            }
        }

        private void ShowSyncResult(ShowroomSyncResult result)
        {
            foreach (string error in result.Errors)
            {
                Log("Showroom sync: " + error, "Warning");
            }
            if (result.Outcome != ShowroomSyncOutcome.Synced)
            {
                Log("Showroom sync did not complete (" + result.Outcome + "): " + result.Message, "Warning");
            }

            string message = result.Describe();

            int pending = _db.CountShowroomDesignsNeedingSync();
            if (pending > 0)
            {
                message += " - " + pending + " waiting to send";
            }

            if (result.PicturesDownloaded > 0)
            {
                DesignSurface.Refresh();
            }

            // A design changed on another PC while it was open here: leave unsaved changes
            // alone and say so, otherwise show the newer copy straight away.
            ShowroomDocument current = DesignSurface.Document;
            if (current != null && result.PulledGuids.Contains(current.Guid))
            {
                bool editing = _textEditor.IsEditing || DesignSurface.IsInteracting;
                // The newer copy is loaded only when there are no unsaved changes and no drag or
                // text edit is under way. Otherwise the local version stays on screen, and the
                // next save writes over the one that arrived.
                ShowroomDocument updated = !_dirty && !editing ? _db.LoadShowroomDesign(current.Guid) : null;
                if (updated != null)
                {
                    DesignSurface.Document = updated;
                    _dirty = false;
                    UpdateStatus();
                    message += " - this design was updated from another PC";
                }
                else
                {
                    message += " - a newer version of this design arrived from another PC; saving will replace it";
                }
            }

            SyncText.Text = message;
        }

        private void AddImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Add pictures",
                Filter = "Pictures and logos|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.svg|All files|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) == true)
            {
                ImportAndAdd(dialog.FileNames);
            }
        }

        /// Brings files or a clipboard picture into the design one after another. When a position
        /// is given, each picture is placed a little further along so they do not stack exactly.
        private async void ImportAndAdd(IEnumerable<string> paths, BitmapSource bitmap = null,
            Point? centre = null)
        {
            // Problems are collected and shown in one box at the end rather than one per file, and
            // one bad file does not stop the rest.
            var problems = new List<string>();
            Point? spot = centre;
            var files = paths.ToList();
            // A pasted picture on its own does not change the activity line.
            if (files.Count > 0)
            {
                SetActivity("Adding pictures...");
            }
            foreach (string path in files)
            {
                string name = System.IO.Path.GetFileNameWithoutExtension(path);
                try
                {
                    // The import runs on StaThread, off the UI thread. After the await, AddImage
                    // runs back on the UI thread.
                    ImportedImage image = await StaThread.Run(() => _images.ImportFile(path));
                    // Nudged so several added together are visible.
                    DesignSurface.AddImage(image.Hash, image.WidthPx, image.HeightPx, name, spot);
                    if (spot != null)
                    {
                        // Only nudged when a position was given. Three files dropped at 50,50 mm
                        // land at 50,50, then 58,58, then 66,66. Files from the dialog have no
                        // position, so spot stays null.
                        spot = new Point(spot.Value.X + 8, spot.Value.Y + 8);
                    }
                }
                catch (Exception ex)
                {
                    Log("Showroom could not add \"" + path + "\": " + ex.Message, "Warning", ex);
                    problems.Add(FriendlyImageProblem(ex));
                }
            }
            if (bitmap != null)
            {
                try
                {
                    ImportedImage image = _images.ImportBitmap(bitmap);
                    DesignSurface.AddImage(image.Hash, image.WidthPx, image.HeightPx, "Pasted picture", spot);
                }
                catch (Exception ex)
                {
                    Log("Showroom could not add a pasted picture: " + ex.Message, "Warning", ex);
                    problems.Add(FriendlyImageProblem(ex));
                }
            }
            if (files.Count > 0)
            {
                SetActivity("");
            }
            if (problems.Count > 0)
            {
                MessageBox.Show(this, string.Join(Environment.NewLine, problems), "Add picture",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            DesignSurface.Focus();
        }

        private void SetActivity(string text)
        {
            // Printing and exporting own the line while they are running.
            if (!_busy)
            {
                ActivityText.Text = text;
            }
        }

        private static string FriendlyImageProblem(Exception ex)
        {
            return ex is ShowroomImageException siex ? siex.Message : "A picture could not be added: " + ex.Message;
        }

        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            _textEditor.End();
            ShowroomDocument doc = DesignSurface.Document;
            // _busy also blocks a second print or export while a render is running.
            if (doc == null || _busy)
            {
                return;
            }

            ShowroomDocument snapshot = null;
            var stopwatch = new Stopwatch();
            try
            {
                string problem = ShowroomPrintHelper.CheckPrintable(doc);
                if (problem != null)
                {
                    MessageBox.Show(this, problem, "Print design", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Warn before the print dialog rather than surprise the user afterwards.
                List<string> missingFonts = ShowroomFonts.Missing(doc);
                // Answering No stops before the print dialog opens.
                if (missingFonts.Count > 0 &&
                    MessageBox.Show(this, "This design uses fonts that are not on this PC: " +
                        string.Join(", ", missingFonts) + ".\n\n" +
                        "They will print in a stand-in font. Print anyway?",
                        "Print design", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                var dialog = new ShowroomPrintDialog(_db, doc) { Owner = this };
                if (dialog.ShowDialog() != true || dialog.Settings == null || dialog.SelectedPrinter == null)
                {
                    return;
                }

                var settings = dialog.Settings;
                // Stored as soon as the dialog is confirmed, so the choice is kept even if
                // printing then fails.
                _db.SetLastSelectedPrinter("Showroom", dialog.SelectedPrinter.Id);

                // An exact copy, so later edits cannot change what is printed.
                snapshot = Snapshot(doc);
                var (widthMm, heightMm) = ShowroomPrintHelper.PaperSizeMm(snapshot);

                SetBusy(true, "Rendering...");
                stopwatch.Start();
                await ShowroomPrintHelper.PrintAsync(snapshot, hash => _images.Load(hash), settings);
                stopwatch.Stop();

                Log("Printed showroom design \"" + snapshot.Name + "\" (" + widthMm + "x" + heightMm + "mm) " +
                    "to " + settings.PrinterName + " in " + stopwatch.ElapsedMilliseconds + "ms", "Info");

                if (CountPrintsTowardsUsage)
                {
                    _db.IncrementPrintCount();
                    _db.InsertPrintJob(settings.PrinterName);
                }
                SetBusy(false, "Sent to printer");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // snapshot is still null when the failure came before the copy was made, so the
                // live name is used.
                Log("Showroom print failed for \"" + (snapshot?.Name ?? doc.Name) + "\": " + ex.Message, "Error", ex);
                SetBusy(false, "Print failed");
                string displayed = ex is ShowroomPrintException ? ex.Message : "Print error: " + ex.Message;
                MessageBox.Show(this, displayed, "Print failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            _textEditor.End();
            ShowroomDocument doc = DesignSurface.Document;
            if (doc == null || _busy)
            {
                return;
            }

            try
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Export design",
                    Filter = "PNG picture (*.png)|*.png|PDF document (*.pdf)|*.pdf",
                    FileName = SafeFileName(doc.Name),
                    AddExtension = true,
                    OverwritePrompt = true
                };
                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                string path = dialog.FileName;
                // Taken before rendering, so edits made while the export runs do not reach the
                // file.
                ShowroomDocument snapshot = Snapshot(doc);

                // Rendering runs on a separate thread so the window stays responsive.
                SetBusy(true, "Exporting...");
                await StaThread.Run(() => ShowroomExportHelper.Export(path, snapshot, hash => _images.Load(hash), 300));
                SetBusy(false, "Exported " + System.IO.Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                Log("Showroom export failed for \"" + doc.Name + "\": " + ex.Message, "Error", ex);
                SetBusy(false, "Export failed");
                MessageBox.Show(this, "The design could not be exported: " + ex.Message, "Export design",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static ShowroomDocument Snapshot(ShowroomDocument doc)
        {
            // A round trip through JSON gives a separate object graph. A null result throws rather
            // than handing back nothing.
            return ShowroomDocument.FromJson(doc.ToJson())
                ?? throw new InvalidOperationException("The design could not be copied.");
        }

        private static string SafeFileName(string name)
        {
            // Each character not allowed in a file name becomes '_', then the result is trimmed:
            // "Sale 50/50" gives "Sale 50_50". A name that ends up empty becomes "Sign design".
            string safe = new string(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            return safe.Length > 0 ? safe : "Sign design";
        }

        private bool _busy;

        /// Disables actions that read the document while a render is using it, and says what is
        /// happening so the designer does not look frozen.
        private async void SetBusy(bool busy, string message)
        {
            _busy = busy;
            PrintButton.IsEnabled = !busy;
            ExportButton.IsEnabled = !busy;
            ActivityText.Text = message;

            if (!busy)
            {
                // Leave the result on screen for a moment rather than wiping it straight away.
                await Task.Delay(5000);
                // Cleared only if no new job has started and nothing has replaced the text within
                // the five seconds, so a newer message is not wiped. Callers do not wait for this
                // delay.
                if (!_busy && ActivityText.Text == message)
                {
                    ActivityText.Text = "";
                }
            }
        }

        private void Tool_Checked(object sender, RoutedEventArgs e)
        {
            // Checked fires while InitializeComponent is still parsing, because ToolSelect is
            // declared checked before DesignSurface exists. _syncingTool stops a tool change that
            // came from the canvas from being sent straight back to it.
            if (_syncingTool || DesignSurface == null)
            {
                return;
            }
            var tool = sender == ToolRectangle ? ShowroomTool.Rectangle
                : sender == ToolEllipse ? ShowroomTool.Ellipse
                : sender == ToolLine ? ShowroomTool.Line
                : sender == ToolText ? ShowroomTool.Text
                : ShowroomTool.Select;
            DesignSurface.Tool = tool;
            DesignSurface.Focus();
        }

        /// Keeps the radio buttons in step when the canvas changes tool itself.
        private void DesignSurface_ToolChanged(object sender, EventArgs e)
        {
            // Setting IsChecked below raises Tool_Checked; this flag makes that handler return
            // instead of setting the tool a second time.
            _syncingTool = true;
            try
            {
                RadioButton current = DesignSurface.Tool switch
                {
                    ShowroomTool.Rectangle => ToolRectangle,
                    ShowroomTool.Ellipse => ToolEllipse,
                    ShowroomTool.Line => ToolLine,
                    ShowroomTool.Text => ToolText,
                    _ => ToolSelect
                };
                current.IsChecked = true;
            }
            finally
            {
                _syncingTool = false;
            }
            UpdateStatus();
        }

        private void Undo_Click(object sender, RoutedEventArgs e) { DesignSurface.Undo(); DesignSurface.Focus(); }
        private void Redo_Click(object sender, RoutedEventArgs e) { DesignSurface.Redo(); DesignSurface.Focus(); }
        private void Duplicate_Click(object sender, RoutedEventArgs e) { DesignSurface.DuplicateSelection(); DesignSurface.Focus(); }
        private void Delete_Click(object sender, RoutedEventArgs e) { DesignSurface.DeleteSelection(); DesignSurface.Focus(); }
        private void BringToFront_Click(object sender, RoutedEventArgs e) { DesignSurface.BringToFront(); DesignSurface.Focus(); }
        private void BringForward_Click(object sender, RoutedEventArgs e) { DesignSurface.BringForward(); DesignSurface.Focus(); }
        private void SendBackward_Click(object sender, RoutedEventArgs e) { DesignSurface.SendBackward(); DesignSurface.Focus(); }
        private void SendToBack_Click(object sender, RoutedEventArgs e) { DesignSurface.SendToBack(); DesignSurface.Focus(); }

        /// Opens a menu under the button that asked for it.
        private static void OpenMenuUnder(ContextMenu menu, FrameworkElement button)
        {
            menu.PlacementTarget = button;
            // A Button does not open its ContextMenu on a left click, so the menu is opened by
            // hand and placed below the button.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void Order_Click(object sender, RoutedEventArgs e) { OpenMenuUnder(OrderMenu, OrderButton); }
        private void Guides_Click(object sender, RoutedEventArgs e) { OpenMenuUnder(GuidesMenu, GuidesButton); }

        private void GuidesMenu_Opened(object sender, RoutedEventArgs e)
        {
            ShowGuidesItem.IsChecked = DesignSurface.GuidesVisible;
            LockGuidesItem.IsChecked = DesignSurface.GuidesLocked;
            ClearGuidesItem.IsEnabled = DesignSurface.GuideCount > 0;
        }

        private void ShowGuides_Click(object sender, RoutedEventArgs e)
        {
            DesignSurface.GuidesVisible = ShowGuidesItem.IsChecked;
        }

        private void LockGuides_Click(object sender, RoutedEventArgs e)
        {
            DesignSurface.GuidesLocked = LockGuidesItem.IsChecked;
        }

        private void ClearGuides_Click(object sender, RoutedEventArgs e)
        {
            DesignSurface.ClearGuides();
            DesignSurface.Focus();
        }

        /// A quick way to a centreline, which is awkward to place exactly by dragging from a ruler.
        private void AddCentreGuide_Click(object sender, RoutedEventArgs e)
        {
            ShowroomDocument doc = DesignSurface.Document;
            if (doc != null && sender is MenuItem item && item.Tag is string axis)
            {
                // A vertical guide goes at half the width: a sign 600 mm wide gets one at 300 mm.
                bool vertical = axis == "V";
                DesignSurface.AddGuide(vertical, (vertical ? doc.WidthMm : doc.HeightMm) / 2);
            }
            DesignSurface.Focus();
        }

        /// Changes only how the design is shown, never the design itself; printing and export
        /// always use the real colours.
        private void Tone_Checked(object sender, RoutedEventArgs e)
        {
            // ToneColour starts checked in the markup, so this runs during InitializeComponent
            // before DesignSurface has been assigned.
            if (DesignSurface == null)
            {
                return;
            }
            if (sender is RadioButton rb && rb.Tag is string tag
                && Enum.TryParse<ShowroomPreviewTone>(tag, out var tone))
            {
                DesignSurface.PreviewTone = tone;

                // So it is not mistaken for the design being greyscale.
                StatusText.Text = tone switch
                {
                    ShowroomPreviewTone.Colour => "",
                    ShowroomPreviewTone.BlackAndWhite => "Preview only: this is how a black and white printer will print the design.",
                    _ => "Preview only: shown in greys."
                };
                // Any message left from an earlier step is cleared.
                if (tone != ShowroomPreviewTone.Colour)
                {
                    ActivityText.Text = "";
                }
            }
        }

        private void DesignSurface_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // No menu without a design; on a guide, a guide menu replaces the element menu.
            if (DesignSurface.Document == null)
            {
                e.Handled = true;
                return;
            }
            ShowroomGuide guide = DesignSurface.ContextGuide;
            if (guide == null)
            {
                return;
            }

            e.Handled = true;
            // A new menu is built each time so its Remove item holds the guide that was under the
            // pointer.
            var menu = new ContextMenu { PlacementTarget = DesignSurface };
            var remove = new MenuItem { Header = "Remove guideline" };
            remove.Click += (s, args) => { DesignSurface.RemoveGuide(guide); DesignSurface.Focus(); };
            var clear = new MenuItem { Header = "Clear all guidelines" };
            clear.Click += ClearGuides_Click;
            menu.Items.Add(remove);
            menu.Items.Add(clear);
            menu.IsOpen = true;
        }

        private void ElementMenu_Opened(object sender, RoutedEventArgs e)
        {
            bool any = DesignSurface.SelectedElements.Count > 0;
            // Paste and Select all are left out so they stay usable with nothing selected.
            foreach (MenuItem item in new[] { CtxCut, CtxCopy, CtxDuplicate, CtxDelete, CtxOrder, CtxAlign,
                CtxFlip, CtxLock, CtxHide })
            {
                item.IsEnabled = any;
            }
            CtxGroup.IsEnabled = DesignSurface.CanGroup;
            CtxUngroup.IsEnabled = DesignSurface.CanUngroup;

            // The Crop item only shows when it can do something, and says what it will do.
            CtxCrop.Visibility = DesignSurface.CanCrop || DesignSurface.IsCropping ? Visibility.Visible : Visibility.Collapsed;
            CtxCrop.Header = DesignSurface.IsCropping ? "Finish cropping" : "Crop picture";

            CtxLock.Header = DesignSurface.SelectionIsLocked ? "Unlock" : "Lock";
        }

        private void Cut_Click(object sender, RoutedEventArgs e) { DesignSurface.CutSelection(); DesignSurface.Focus(); }
        private void Copy_Click(object sender, RoutedEventArgs e) { DesignSurface.CopySelection(); DesignSurface.Focus(); }
        private void Paste_Click(object sender, RoutedEventArgs e) { DesignSurface.Paste(); DesignSurface.Focus(); }
        private void SelectAll_Click(object sender, RoutedEventArgs e) { DesignSurface.SelectAll(); DesignSurface.Focus(); }
        private void CtxHide_Click(object sender, RoutedEventArgs e) { DesignSurface.HideSelection(); DesignSurface.Focus(); }
        private void CtxLock_Click(object sender, RoutedEventArgs e) { DesignSurface.SetSelectionLocked(!DesignSurface.SelectionIsLocked); DesignSurface.Focus(); }

        private void Arrange_Click(object sender, RoutedEventArgs e)
        {
            ArrangeMenu.PlacementTarget = ArrangeButton;
            ArrangeMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ArrangeMenu.IsOpen = true;
        }

        private void ArrangeMenu_Opened(object sender, RoutedEventArgs e)
        {
            int count = DesignSurface.SelectedElements.Count;
            foreach (MenuItem item in ArrangeMenu.Items.OfType<MenuItem>())
            {
                // Everything is disabled without a selection, then the items below apply their own
                // rules.
                item.IsEnabled = count > 0;
            }
            GroupItem.IsEnabled = DesignSurface.CanGroup;
            UngroupItem.IsEnabled = DesignSurface.CanUngroup;
            // Spacing evenly needs three or more elements; with two there is no middle gap to even
            // out.
            DistributeAcrossItem.IsEnabled = DistributeDownItem.IsEnabled = count >= 3;
            // Align to the sign is a setting rather than an action, so it stays usable with
            // nothing selected.
            AlignToPlateItem.IsEnabled = true;
        }

        private void Group_Click(object sender, RoutedEventArgs e) { DesignSurface.GroupSelection(); DesignSurface.Focus(); }
        private void Ungroup_Click(object sender, RoutedEventArgs e) { DesignSurface.UngroupSelection(); DesignSurface.Focus(); }

        private void Align_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string tag && Enum.TryParse<ShowroomAlign>(tag, out var edge))
            {
                DesignSurface.Align(edge, AlignToPlateItem.IsChecked);
            }
            DesignSurface.Focus();
        }

        private void Distribute_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string tag)
            {
                DesignSurface.Distribute(tag == "H");
            }
            DesignSurface.Focus();
        }

        private void Shapes_Click(object sender, RoutedEventArgs e)
        {
            ShapesMenu.PlacementTarget = ShapesButton;
            ShapesMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ShapesMenu.IsOpen = true;
        }

        private void AddQr_Click(object sender, RoutedEventArgs e)
        {
            string text = PromptDialog.Ask(this, "QR code", "Text or web address to put in the QR code:", "", 1000, true, null);
            if (!string.IsNullOrWhiteSpace(text))
            {
                DesignSurface.AddQr(text.Trim());
            }
            DesignSurface.Focus();
        }

        private void AddShape_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string shape)
            {
                DesignSurface.AddShape(shape);
            }
            DesignSurface.Focus();
        }

        private void Flip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string tag)
            {
                DesignSurface.Flip(tag == "H");
            }
            DesignSurface.Focus();
        }

        private void CropTool_Click(object sender, RoutedEventArgs e)
        {
            if (DesignSurface.IsCropping)
            {
                DesignSurface.EndCrop();
            }
            else
            {
                DesignSurface.BeginCrop();
            }
            DesignSurface.Focus();
        }

        private void SnapToggle_Changed(object sender, RoutedEventArgs e)
        {
            // SnapToggle starts checked and is declared before DesignSurface, so this first runs
            // while DesignSurface is still null.
            if (DesignSurface != null)
            {
                DesignSurface.SnapEnabled = SnapToggle.IsChecked == true;
            }
        }

        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's starting value raises ValueChanged during loading, before DesignSurface
            // and ZoomLabel, which is declared after it, exist.
            if (DesignSurface == null || ZoomLabel == null)
            {
                return;
            }
            DesignSurface.Zoom = e.NewValue;
            // "P0" shows the factor as a whole percentage, so 1.21 reads as 121%.
            ZoomLabel.Text = DesignSurface.Zoom.ToString("P0");
        }

        private void Fit_Click(object sender, RoutedEventArgs e)
        {
            FitToView();
        }

        /// Zooms to the current selection and centres it in the view.
        private void FitSelection_Click(object sender, RoutedEventArgs e)
        {
            Rect? bounds = DesignSurface.SelectionBoundsMm();
            if (bounds == null)
            {
                // With no selection, the whole design is fitted instead.
                FitToView();
                return;
            }

            var viewport = new Size(CanvasScroll.ViewportWidth, CanvasScroll.ViewportHeight);
            Point centre = DesignSurface.ZoomToRect(bounds.Value, viewport);
            // Clamped to the slider's range. Setting Value re-applies the zoom through
            // ZoomSlider_ValueChanged, so the zoom actually used stays within 0.1 to 8.
            ZoomSlider.Value = Math.Clamp(DesignSurface.Zoom, ZoomSlider.Minimum, ZoomSlider.Maximum);

            // The new zoom has to be laid out before the scroll offsets fit it.
            CanvasScroll.UpdateLayout();
            // This puts the centre in the middle of the view: a centre X of 900 with a viewport
            // 600 wide scrolls to 600.
            CanvasScroll.ScrollToHorizontalOffset(centre.X - viewport.Width / 2);
            CanvasScroll.ScrollToVerticalOffset(centre.Y - viewport.Height / 2);
            DesignSurface.Focus();
        }

        private void FitToView()
        {
            DesignSurface.FitTo(new Size(CanvasScroll.ViewportWidth, CanvasScroll.ViewportHeight));
            // Setting the slider re-applies the fitted zoom, clamped to 0.1 to 8.
            ZoomSlider.Value = Math.Clamp(DesignSurface.Zoom, ZoomSlider.Minimum, ZoomSlider.Maximum);
        }

        private void CanvasScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+wheel zooms; plain wheel scrolls, which the ScrollViewer handles itself.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                return;
            }
            // Each notch multiplies or divides by 1.1, so 100% becomes 110% and then 121%, and one
            // notch back gives 110%. The result is clamped to the slider's 0.1 to 8 range, and
            // setting Value applies the zoom through ZoomSlider_ValueChanged.
            ZoomSlider.Value = Math.Clamp(ZoomSlider.Value * (e.Delta > 0 ? 1.1 : 1 / 1.1),
                ZoomSlider.Minimum, ZoomSlider.Maximum);
            e.Handled = true;
        }

        private void UpdateStatus()
        {
            // StatusText is the last element in the markup, so changes raised during loading
            // arrive before it exists.
            if (StatusText == null)
            {
                return;
            }
            UndoButton.IsEnabled = DesignSurface.CanUndo;
            RedoButton.IsEnabled = DesignSurface.CanRedo;

            // The button does double duty: it offers crop on a picture, and finishes it once begun.
            CropToolButton.IsEnabled = DesignSurface.CanCrop || DesignSurface.IsCropping;
            CropToolButton.ToolTip = DesignSurface.IsCropping ? "Finish cropping" : "Crop the selected picture (or double-click it)";
            ShowroomDocument doc = DesignSurface.Document;
            if (doc != null)
            {
                // A trailing asterisk marks unsaved changes.
                DesignTitle.Text = _dirty ? doc.Name + " *" : doc.Name;
            }
            // "0.#" shows at most one decimal: 210 reads as "210", 148.5 as "148.5".
            string size = doc == null ? "" : doc.WidthMm.ToString("0.#") + " x " + doc.HeightMm.ToString("0.#") + " mm";
            var selected = DesignSurface.SelectedElements;
            string sel = selected.Count switch
            {
                0 => "Nothing selected",
                1 => $"{selected[0].Name}  at {selected[0].X:0.0}, {selected[0].Y:0.0} mm  " +
                     $"size {selected[0].Width:0.0} x {selected[0].Height:0.0} mm  " +
                     $"rotation {selected[0].RotationDeg:0}°",
                _ => $"{selected.Count} elements selected"
            };
            StatusText.Text = size + "    |    " + sel;
        }
    }
}
