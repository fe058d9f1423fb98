/*
 * Keeps a disk cache of small PNG thumbnails of showroom designs, by default under the roaming
 * application data folder. Each file name joins the design's id, filtered to letters, digits and
 * hyphens, with the UTC ticks of its last update, so an edited design maps to a new file.
 * TryGetCached loads a matching file, Create renders and stores one and deletes that design's
 * older renders, and Prune removes every file not belonging to the given designs. File-system
 * errors in these steps are caught rather than passed on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Helpers
{
    public class ShowroomThumbnails
    {
        public const int LongestSidePx = 320;
        private readonly string _folder;

        public ShowroomThumbnails(string? folder = null)
        {
            _folder = folder ?? DefaultFolder;
        }

        public static string DefaultFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIREREL", "showroom", "thumbs");

        /// <summary>
        /// Example: id "ab/c-1" updated at ticks T gives the file name "abc-1_T.png".
        /// </summary>
        private string PathFor(ShowroomDesignSummary design) =>
            Path.Combine(_folder, $"{Sanitise(design.Guid)}_{design.UpdatedAt.ToUniversalTime().Ticks}.png");

        public BitmapSource? TryGetCached(ShowroomDesignSummary design)
        {
            try
            {
                string path = PathFor(design);
                // A missing file, or one that cannot be read or decoded, yields null.
                return File.Exists(path) ? Read(path) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Renders the design small, caches it, and returns it. Even when the cache
        /// cannot be written, the bitmap is returned so the card still gets a thumbnail.
        /// </summary>
        public BitmapSource Create(ShowroomDesignSummary design, ShowroomDocument doc,
            ShowroomRenderer.ImageResolver? images)
        {
            // The larger side is held at 1 mm or more, so a zero-sized document cannot divide by
            // zero. Example: 500 × 250 mm gives scale 320 / 500 = 0.64 pixels per millimetre,
            // passed on per inch as 0.64 × 25.4 = 16.256.
            double longest = Math.Max(1, Math.Max(doc.WidthMm, doc.HeightMm));
            double scale = LongestSidePx / longest;
            RenderTargetBitmap bitmap = ShowroomRenderer.RenderToBitmap(doc, scale * 25.4, images);
            // Frozen before saving, so the returned bitmap is read-only and usable from other
            // threads.
            bitmap.Freeze();
            try
            {
                Directory.CreateDirectory(_folder);
                string path = PathFor(design);
                // Writing to a .tmp file and then moving it over the final name means the .png
                // path only appears once the file is complete.
                string temp = path + ".tmp";
                PngBitmapEncoder encoder = new();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (FileStream stream = File.Create(temp))
                    encoder.Save(stream);
                File.Move(temp, path, overwrite: true);
                // A changed design stamps a new file name; the previous one is dead weight,
                // so each successful save clears out its design's other renders.
                foreach (string stale in Directory.GetFiles(_folder, $"{Sanitise(design.Guid)}_*.png").Where(f => f != path))
                    TryDelete(stale);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // No cache is a slower list, not a failed one.
            return bitmap;
        }

        public void Prune(IEnumerable<ShowroomDesignSummary> current)
        {
            try
            {
                if (!Directory.Exists(_folder))
                    return;
                // Paths compare without case; any other file in the folder, including a leftover
                // .tmp, is deleted.
                HashSet<string> keep = current.Select(PathFor).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (string file in Directory.GetFiles(_folder).Where(f => !keep.Contains(f)))
                    TryDelete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        private static BitmapSource Read(string path)
        {
            BitmapImage image = new();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // Load at once so the file is not held open.
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// An empty id leaves just the underscore and the ticks in the file name.
        /// </summary>
        private static string Sanitise(string guid) =>
            new(guid.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
    }
}
