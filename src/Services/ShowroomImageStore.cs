using System;
using System.Collections.Generic;
using System.IO;
using BRIREREL.Helpers;
using BRIREREL.Models.Showroom;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BRIREREL.Services;

/// <summary>
/// The pictures for custom plate signs, kept once each. A picture is named by the SHA-256 of its 
/// file, so the same picture is stored once however many signs or designs use it, and a downloaded 
/// copy that does not match its name is simply not kept.
/// </summary>
public class ShowroomImageStore
{
    /// <summary>
    /// Pictures are recorded here by hash, and the file itself lives in _folder.
    /// </summary>
    private readonly DatabaseService _db;

    /// <summary>Where the picture files live.</summary>
    private readonly string _folder;

    /// <summary>
    /// With no arguments the store uses a new DatabaseService and DefaultFolder.
    /// </summary>
    public ShowroomImageStore(DatabaseService? db = null, string? folder = null)
    {
        _db = db ?? new DatabaseService();
        _folder = folder ?? DefaultFolder;
    }

    /// <summary>The default picture folder: under the application data folder, with the database.</summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BRIREREL", "showroom", "images");

    /// <summary>
    /// Imports a picture from a file: decodes it, fixes its orientation, caps its size, and keeps 
    /// one copy however many times it is added. Throws <see cref="ShowroomImageException"/> (with a 
    /// plain-English <c>Message</c>) when it cannot be read.
    /// </summary>
    public ImportedImage ImportFile(string path) => Store(ShowroomImageProcessor.FromFile(path));

    /// <summary>Imports a picture that arrived some other way, such as by being dragged in or pasted.</summary>
    public ImportedImage ImportBitmap(BitmapSource bitmap) => Store(ShowroomImageProcessor.FromBitmap(bitmap));

    /// <summary>
    /// Keeps a picture that has been downloaded from someone else's design, but only when those 
    /// exact bytes are the ones asked for, because the name of a copy here is the checksum of its 
    /// file and a changed file under the old name would be wrong for ever. Throws 
    /// <see cref="ShowroomImageException"/> (in plain English) on a checksum that does not match or 
    /// bytes that are not a PNG or JPEG.
    /// </summary>
    public ImportedImage ImportDownloaded(string expectedHash, byte[] bytes)
    {
        // The checksum is checked before anything is decoded or written, so bytes that do not
        // match are never stored. Case is ignored here and the name is lower-cased below, so
        // upper- and lower-case hashes land on the same file.
        if (!string.Equals(ShowroomImageProcessor.HashOf(bytes), expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new ShowroomImageException("A downloaded picture did not match its checksum, so it was not kept.");

        // The file's own header decides the extension. Any name or type given with the download
        // plays no part.
        var ext = SniffExtension(bytes) ?? throw new ShowroomImageException(
            "A downloaded picture is not a PNG or JPEG, so it was not kept.");

        try
        {
            using var ms = new MemoryStream(bytes);
            // Decoding only the first frame shows the bytes are a readable picture and gives its
            // size. The downloaded bytes are stored as they came, not re-encoded, so they still
            // match their checksum.
            var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            return Store(new ProcessedImage(bytes, ext, expectedHash.ToLowerInvariant(), frame.PixelWidth, frame.PixelHeight));
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or InvalidOperationException
            or ArgumentException or OverflowException or System.Runtime.InteropServices.COMException)
        {
            // Every decoder failure becomes this one plain message, with the original kept as the
            // inner exception.
            throw new ShowroomImageException("A downloaded picture could not be read, so it was not kept.", ex);
        }
    }

    /// <summary>
    /// The picture format named by the file's own header, or null when it is neither PNG nor JPEG.
    /// </summary>
    private static string? SniffExtension(byte[] bytes)
    {
        // A file needs at least 9 bytes before it can count as PNG.
        if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return "png";
        if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return "jpg";
        return null;
    }

    private ImportedImage Store(ProcessedImage image)
    {
        // This runs on every store, so a folder removed since the last store is made again instead
        // of failing the write.
        Directory.CreateDirectory(_folder);
        // For example, hash "ab12…" with extension "png" gives "ab12….png", so the same picture
        // always maps to the same file.
        var fileName = image.Hash + "." + image.Extension;
        var path = Path.Combine(_folder, fileName);

        // Write under a temporary name first and move it into place, so a crash part way through 
        // leaves no half-written file under its real name.
        if (!File.Exists(path))
        {
            // This is reached only when no file has this name yet. An existing file already holds
            // these bytes, because the name is their checksum.
            var tempPath = path + ".tmp";
            try
            {
                File.WriteAllBytes(tempPath, image.Bytes);
                // Overwriting covers the case where another writer has put the same file in place
                // since the check. Its bytes are identical.
                File.Move(tempPath, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Cleanup is best effort, so its own failure cannot hide the original error.
                try { File.Delete(tempPath); } catch (Exception) { }
                throw new ShowroomImageException("The picture could not be saved on this PC (is the disk full?): " + ex.Message, ex);
            }
        }

        // The record is written on every store, including when the file was already there.
        _db.SaveShowroomImage(new ShowroomImageRecord
        {
            Hash = image.Hash,
            FileName = fileName,
            SizeBytes = image.Bytes.Length,
            WidthPx = image.WidthPx,
            HeightPx = image.HeightPx,
        });

        return new ImportedImage(image.Hash, image.WidthPx, image.HeightPx);
    }

    /// <summary>The path to a stored picture's file, or null when this PC has no such file.</summary>
    public string? GetPath(string hash)
    {
        // A picture counts as present only when both its record and its file exist. Either one
        // alone gives null.
        var record = _db.GetShowroomImage(hash);
        if (record == null) return null;
        var path = Path.Combine(_folder, record.FileName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Loads a stored picture for display, or null when this PC does not have it. The bitmap is 
    /// frozen so it can be used from any thread. It is cached, so a picture drawn twice is not 
    /// read from disk twice.
    /// </summary>
    public ImageSource? Load(string hash)
    {
        // A missing file is not cached, so a picture that arrives later is found the next time it is asked for.
        if (Cache.TryGet(hash, out var cached)) return cached;

        var path = GetPath(hash);
        if (path == null) return null;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            // OnLoad reads the whole file now, so the file is not held open once loading ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // The bitmap is frozen before it is cached, because one cached bitmap is handed to
            // every caller on any thread.
            bitmap.Freeze();
            Cache.Add(hash, bitmap);
            return bitmap;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or InvalidOperationException
            or FileFormatException or UnauthorizedAccessException or ArgumentException or OverflowException
            or System.Runtime.InteropServices.COMException)
        {
            // An unreadable file is treated like a missing one and is not cached, so it is tried
            // again next time.
            return null;
        }
    }

    /// <summary>Up to 512 MB of decoded pictures.</summary>
    internal static readonly ShowroomPictureCache Cache = new(maxBytes: 512L * 1024 * 1024);
}

/// <summary>
/// A size-limited cache of decoded pictures, from which the oldest are pushed out once the 
/// total gets large. Kept aside from the store so the eviction order is testable without a real bitmap.
/// </summary>
internal sealed class ShowroomPictureCache
{
    private readonly object _lock = new();
    /// <summary>
    /// _map finds a node by hash, and _order keeps the newest first, so its last node is the next
    /// to go. Both always hold the same entries.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(string Hash, ImageSource Image, long Bytes)>> _map = new();
    private readonly LinkedList<(string Hash, ImageSource Image, long Bytes)> _order = new();

    public ShowroomPictureCache(long maxBytes) => MaxBytes = maxBytes;

    /// <summary>
    /// A new limit takes effect on the next Add.
    /// </summary>
    public long MaxBytes { get; set; }
    public long Bytes { get; private set; }
    public int Count { get { lock (_lock) return _map.Count; } }

    /// <summary>The picture for a hash, which is now the newest one (the least likely to be let go next).</summary>
    public bool TryGet(string key, out ImageSource? image)
    {
        lock (_lock)
        {
            if (_map.TryGetValue(key, out var node))
            {
                // Moving the node to the front marks it as the most recently used.
                _order.Remove(node);
                _order.AddFirst(node);
                image = node.Value.Image;
                return true;
            }
        }
        image = null;
        return false;
    }

    /// <summary>Remembers a picture, counted at roughly 4 bytes for every pixel, and lets the oldest go once over the limit while always keeping the newest.</summary>
    public void Add(string key, ImageSource image)
    {
        // For example, a 1000 × 500 bitmap counts as 2,000,000 bytes. Anything that is not a
        // BitmapSource counts as 1024.
        var bytes = image is BitmapSource src ? (long)src.PixelWidth * src.PixelHeight * 4 : 1024;
        lock (_lock)
        {
            // Adding a key again replaces its entry and its size, so nothing is counted twice.
            if (_map.TryGetValue(key, out var existing))
            {
                _order.Remove(existing);
                Bytes -= existing.Value.Bytes;
            }
            var node = _order.AddFirst((key, image, bytes));
            _map[key] = node;
            Bytes += bytes;
            // Count > 1 keeps the newest even when it alone is over the limit. With a 512 MB
            // limit, a 600 MB picture is still kept on its own.
            while (Bytes > MaxBytes && _order.Count > 1)
            {
                var last = _order.Last!;
                _order.RemoveLast();
                _map.Remove(last.Value.Hash);
                Bytes -= last.Value.Bytes;
            }
        }
    }

    public void Clear()
    {
        lock (_lock) { _map.Clear(); _order.Clear(); Bytes = 0; }
    }
}
