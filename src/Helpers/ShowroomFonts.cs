using BRIREREL.Models.Showroom;

namespace BRIREREL.Helpers;

/// <summary>
/// Font handling for designs: which installed fonts exist here, and which names a
/// design needs that this PC does not have.
///
/// A design records only the font's *name*. When it was made on another machine with
/// a different font installed, that name is missing here and the renderer silently
/// substitutes — so text that printed fine there comes out wrong here. Surfacing the
/// gap at load time, rather than at print time, is the whole point.
/// </summary>
public static class ShowroomFonts
{
    /// <summary>Installed font faces and families on this PC, by display name.</summary>
    private static readonly Lazy<HashSet<string>> Installed = new(() =>
    {
        // Both the source name and every localised family name are recorded, ignoring case, so a
        // design saved under any of them counts as installed. The set is built once per process,
        // so a font installed after the first check is not seen until restart.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var family in System.Windows.Media.Fonts.SystemFontFamilies)
        {
            names.Add(family.Source);
            foreach (var alias in family.FamilyNames.Values)
                names.Add(alias);
        }
        return names;
    });

    /// <summary>
    /// Font names the design uses that are not installed here. Empty list when every
    /// font is available.
    /// </summary>
    public static List<string> Missing(ShowroomDocument doc) =>
        [.. doc.Elements.OfType<TextElement>().Select(t => t.FontName)
                       .Where(name => !string.IsNullOrWhiteSpace(name) && !IsAvailable(name))
                       .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// IsEmbedded trims the name on its own.
    /// </summary>
    public static bool IsAvailable(string fontName) =>
        Installed.Value.Contains(fontName.Trim()) || ShowroomFontCatalog.IsEmbedded(fontName);
}
