/*
 * Lists the saved Showroom designs from the database, fills in their thumbnails in the background,
 * and hands the caller either the chosen design's Guid or a request for a new design through
 * DialogResult. Reload reads the summaries, binds one DesignRow per summary, selects the first,
 * starts the thumbnail loop without awaiting it, and prunes the thumbnail cache against the same
 * summaries. FillPreviewsAsync uses a cached thumbnail or builds one from the loaded document,
 * with pictures fetched by hash, and it stops once the window has closed. Delete asks for
 * confirmation, removes the design and reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BRIREREL.Helpers;
using BRIREREL.Models.Showroom;
using BRIREREL.Services;

namespace BRIREREL
{
    public partial class OpenShowroomDialog : Window
    {
        private readonly DatabaseService _db;
        private readonly ShowroomThumbnails _thumbnails;
        private readonly ShowroomImageStore _images;
        /// <summary>
        /// Set by the Closed handler; the preview loop checks it after each yield, so it stops
        /// working for a window that is gone.
        /// </summary>
        private bool _closed;

        public string SelectedGuid { get; private set; }

        public bool WantsNewDesign { get; private set; }

        /// <summary>
        /// Both helpers are optional; when null, new ones are made, and the image store is built
        /// over the same database.
        /// </summary>
        public OpenShowroomDialog(DatabaseService db, ShowroomThumbnails thumbnails = null, ShowroomImageStore images = null)
        {
            InitializeComponent();
            _db = db;
            _thumbnails = thumbnails ?? new ShowroomThumbnails();
            _images = images ?? new ShowroomImageStore(db);
            Closed += delegate
            {
                _closed = true;
            };
            Reload();
        }

        private void Reload()
        {
            List<ShowroomDesignSummary> summaries = _db.GetShowroomDesigns();
            List<DesignRow> rows = summaries.Select(s => new DesignRow(s)).ToList();
            DesignList.ItemsSource = rows;
            if (rows.Count > 0)
            {
                DesignList.SelectedIndex = 0;
            }
            // The task is discarded on purpose. With yieldToWindow true, the loop's first await
            // returns control at once, so the constructor finishes and Prune below runs before any
            // row is looked up.
            _ = FillPreviewsAsync(rows, true);
            _thumbnails.Prune(summaries);
        }

        /// <summary>
        /// With yieldToWindow false there is no await, so the whole loop runs to completion before
        /// the method returns.
        /// </summary>
        public async Task FillPreviewsAsync(List<DesignRow> rows, bool yieldToWindow = true)
        {
            foreach (DesignRow row in rows)
            {
                if (yieldToWindow)
                {
                    // Background priority lets input and rendering run between rows, so the list
                    // stays responsive while thumbnails are built.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
                if (_closed)
                {
                    break;
                }
                try
                {
                    // A cache hit skips the database read entirely.
                    BitmapSource cached = _thumbnails.TryGetCached(row.Summary);
                    if (cached == null)
                    {
                        ShowroomDocument doc = _db.LoadShowroomDesign(row.Summary.Guid);
                        // A design that loads as null leaves its row's thumbnail null.
                        if (doc != null)
                        {
                            cached = _thumbnails.Create(row.Summary, doc, hash => _images.Load(hash));
                        }
                    }
                    // The setter raises PropertyChanged, so the row already shown in the list
                    // updates in place.
                    row.Thumbnail = cached;
                }
                catch (Exception ex)
                {
                    // One failing design is logged as a warning, and the loop goes on to the next
                    // row.
                    _db.WriteLog("Showroom preview failed for " + row.Summary.Guid + ": " + ex.Message, "Warning", "Showroom");
                }
            }
        }

        private void DesignList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool has = DesignList.SelectedItem is DesignRow;
            OpenButton.IsEnabled = has;
            DeleteButton.IsEnabled = has;
        }

        private void DesignList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The click's source must have a DesignRow as its DataContext, so a double-click on
            // the scrollbar or on empty space opens nothing.
            if (DesignList.SelectedItem is DesignRow && e.OriginalSource is FrameworkElement fe && fe.DataContext is DesignRow)
            {
                Open_Click(sender, e);
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            ShowroomDesignSummary summary = (DesignList.SelectedItem as DesignRow)?.Summary;
            if (summary == null)
            {
                return;
            }
            SelectedGuid = summary.Guid;
            // Setting DialogResult closes the dialog; the caller then reads SelectedGuid, or
            // WantsNewDesign after New.
            DialogResult = true;
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            WantsNewDesign = true;
            DialogResult = true;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            ShowroomDesignSummary summary = (DesignList.SelectedItem as DesignRow)?.Summary;
            if (summary == null)
            {
                return;
            }
            MessageBoxResult result = MessageBox.Show(this, "Delete \"" + summary.Name + "\"? This cannot be undone.", "Delete design", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // Reload rebuilds the rows from the database and passes the new summary list to
                // Prune.
                _db.DeleteShowroomDesign(summary.Guid);
                Reload();
            }
        }

        /// <summary>
        /// Row model for the list. Thumbnails arrive after the rows are bound, so it raises a
        /// change notification when its picture is set.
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

            public DesignRow(ShowroomDesignSummary summary)
            {
                Summary = summary;
            }
        }
    }
}
