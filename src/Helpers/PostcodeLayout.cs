namespace BRIREREL.Helpers;

/// <summary>
/// Splits a UK postcode into its two printed lines when the operator
/// ticks the &quot;2 lines postcode&quot; option: outward part above inward part.
/// Short/odd postcodes (or the option unticked) stay on a single line.
/// </summary>
public static class PostcodeLayout
{
    /// <summary>
    /// Returns the line(s) to print. With <paramref name="twoLines"/> false (or a
    /// postcode that doesn't cleanly split) the original string is returned as one line.
    /// </summary>
    public static string[] Split(string postcode, bool twoLines)
    {
        // Empty input gives no lines, so callers draw nothing.
        if (string.IsNullOrWhiteSpace(postcode))
            return Array.Empty<string>();

        if (!twoLines)
            return new[] { postcode };

        var p = postcode.Trim();
        // Only the first space splits: "SW1A 1AA" gives "SW1A" and "1AA", and any later spaces
        // stay in the inward part.
        int space = p.IndexOf(' ');
        if (space > 0)
        {
            var outward = p.Substring(0, space).Trim();
            var inward = p.Substring(space + 1).Trim();
            if (outward.Length > 0 && inward.Length > 0)
                return new[] { outward, inward };
        }
        else if (p.Length >= 5)
        {
            // No space: a UK postcode's inward part is always the last 3 chars,
            // regardless of how many outward chars precede it.
            return new[] { p.Substring(0, p.Length - 3), p.Substring(p.Length - 3) };
        }
        // Returns the untrimmed input, as the single-line path does.
        return new[] { postcode };
    }

    /// <summary>
    /// Vertical advance between the two lines as a multiple of the postcode font size.
    /// </summary>
    public const double LinePitchFactor = 0.85;

    /// <summary>
    /// Vertical advance (same unit as <paramref name="fontSize"/>) between the two postcode lines.
    /// </summary>
    public static double LinePitch(double fontSize) => fontSize * LinePitchFactor;
}
