using System.IO;

namespace BRIREREL.Helpers;

/// <summary>
/// Fonts bundled with the app. Embedded fonts render identically on every machine the
/// design is opened on, so a design prints as the same sign wherever it is opened.
///
/// A design records only the font's name, so a bundled font needs no saved data of its own —
/// the name is resolved here at render/measure time.
/// </summary>
public static class ShowroomFontCatalog
{
    /// <summary>
    /// This lock guards the one-time load, so concurrent first reads build the dictionary only
    /// once.
    /// </summary>
    private static readonly object Lock = new();
    private static Dictionary<string, System.Windows.Media.FontFamily>? _embedded;

    /// <summary>Bundled family name → family.</summary>
    public static IReadOnlyDictionary<string, System.Windows.Media.FontFamily> Embedded
    {
        get
        {
            // A failed or empty load is cached too and is not retried this session.
            lock (Lock)
                return _embedded ??= Load();
        }
    }

    /// <summary>
    /// The name is trimmed as Resolve does, and the dictionary ignores case.
    /// </summary>
    public static bool IsEmbedded(string name) => Embedded.ContainsKey(name.Trim());

    /// <summary>
    /// The family to build the FormattedText with. A bundled name resolves to its real family
    /// even though that font is not registered on the machine. Anything else is handed through
    /// untouched so a font installed per-user (USERPROFILE\AppData\Local\Microsoft\Windows\Fonts)
    /// still resolves exactly as it did before bundling existed.
    /// </summary>
    public static System.Windows.Media.FontFamily Resolve(string name)
    {
        // A blank name falls back to Arial.
        if (string.IsNullOrWhiteSpace(name)) return new System.Windows.Media.FontFamily("Arial");
        return Embedded.TryGetValue(name.Trim(), out var family)
            ? family
            : new System.Windows.Media.FontFamily(name);
    }

    private static Dictionary<string, System.Windows.Media.FontFamily> Load()
    {
        // Case-insensitive, so a design's font name matches however it was cased.
        var loaded = new Dictionary<string, System.Windows.Media.FontFamily>(StringComparer.OrdinalIgnoreCase);
        // Only the exception types listed below are absorbed. Anything else propagates to whoever
        // first reads Embedded.
        try
        {
            // Touching this registers the pack:// scheme WPF needs. Without it
            // Fonts.GetFontFamilies throws.
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;

            foreach (var family in System.Windows.Media.Fonts.GetFontFamilies(
                new Uri("pack://application:,,,/Assets/Fonts/")))
            {
                // FamilyNames is keyed by culture. English names can be absent, leaving
                // non-Latin names as a fallback, hence the empty check.
                var name = family.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-us"), out var en)
                    ? en
                    : family.FamilyNames.Values.FirstOrDefault() ?? "";
                // If two files share a family name, the later one wins.
                if (name.Length > 0) loaded[name] = family;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or UriFormatException or ArgumentException or NotSupportedException)
        {
            // Bundled listing is best effort: the editor drops back to the installed
            // fonts rather than refusing to open.
        }
        return loaded;
    }

    /// <summary>
    /// Bundled fonts first, sorted, then the installed ones, without duplicates.
    /// </summary>
    public static List<string> PickerNames() =>
        [.. Embedded.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                   .Concat(FontListHelper.GetShowroomFontFamilies().Select(f => f.Source))
                   .Distinct(StringComparer.OrdinalIgnoreCase)];
}
