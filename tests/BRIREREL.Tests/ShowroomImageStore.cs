namespace BRIREREL.Services;

/// <summary>
/// Test double of the WPF-bound picture store: only the two members ShowroomSyncService calls,
/// over a folder of "&lt;hash&gt;.png" files.
/// </summary>
public class ShowroomImageStore(string folder)
{
    public string? GetPath(string hash)
    {
        var path = Path.Combine(folder, hash + ".png");
        return File.Exists(path) ? path : null;
    }

    public ImportedImage ImportDownloaded(string expectedHash, byte[] bytes)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, expectedHash + ".png"), bytes);
        return new ImportedImage(expectedHash, 1, 1);
    }
}
