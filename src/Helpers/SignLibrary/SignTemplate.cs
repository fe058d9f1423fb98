namespace BRIREREL.Helpers.SignLibrary;

/// <summary>
/// One board in the library: what it says, what it looks like, and how to find it again.
/// </summary>
/// <param name="Id">The identifier of the sign.</param>
/// <param name="Name">The name the sign is shown and found by.</param>
/// <param name="Category">Parking, Safety, Directions, or Business; what groups it in the picker.</param>
/// <param name="Style">Which style it is drawn in.</param>
/// <param name="Lines">The main text, a line each.</param>
public sealed record SignTemplate(string Id, string Name, SignCategory Category, SignStyle Style, params string[] Lines)
{
    /// <summary>Whether the sign carries a symbol or a word standing in for one.</summary>
    public bool HasPicture => Symbol is not null || SymbolText is not null;

    /// <summary>Whether the sign carries words at all, versus a picture alone.</summary>
    public bool HasWords => Lines.Length > 0 || Small.Length > 0;

    public string[] Small { get; init; } = [];
    public double SmallShare { get; init; } = 0.34;
    public string Accent { get; init; } = "#1E3A8A";

    /// <summary>A <see cref="SignSymbols"/> key.</summary>
    public string? Symbol { get; init; }

    /// <summary>A word standing in for the symbol.</summary>
    public string? SymbolText { get; init; }

    /// <summary>How far the symbol is turned.</summary>
    public double SymbolRotation { get; init; }

    /// <summary>Whether the symbol is mirrored.</summary>
    public bool SymbolMirror { get; init; }

    /// <summary>Whether the symbol sits on the right.</summary>
    public bool SymbolOnRight { get; init; }

    /// <summary>Words the search should find this sign by that it does not itself print.</summary>
    public string[] Keywords { get; init; } = [];

    /// <summary>
    /// Each space-separated word must occur somewhere, ignoring case and as a substring, in any
    /// order. So "exit fire" matches a sign named "Fire exit", and "park" matches "Parking". Only
    /// spaces split words.
    /// </summary>
    public bool Matches(string search)
    {
        // A null or blank search lets every sign through.
        if (string.IsNullOrWhiteSpace(search)) return true;

        // The category's display name is searched too, so typing "arrows" finds every Directions
        // sign.
        string haystack = string.Join(' ', [Name, CategoryName, .. Lines, .. Small, .. Keywords]);
        return search.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(word => haystack.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any value but the first three, including one outside the enum, is shown and searched as
    /// business.
    /// </summary>
    public string CategoryName => Category switch
    {
        SignCategory.Parking => "Parking",
        SignCategory.Safety => "Warning and safety",
        SignCategory.Directions => "Directions and arrows",
        _ => "Business and showroom",
    };
}
