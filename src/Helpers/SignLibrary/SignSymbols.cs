/*
 * Builds a fixed, case-sensitive table that maps symbol keys to SignSymbol outlines. Each outline
 * is an SVG path string plus the width and height of its drawing box: most are 100 by 100, and the
 * two long arrows are 300 by 100. Straight-edged shapes are written out as literal path data.
 * Round parts are spliced in through interpolated calls to Circle and Ring, which format every
 * number through N. The table is filled once, in the static field initializer, so those helpers
 * run during type initialization. Callers either read All directly or use Get, which throws
 * instead of returning nothing for a key like "Arrow" that differs from "arrow" only in case.
 */
namespace BRIREREL.Helpers.SignLibrary;

/// <summary>
/// Outlines (SVG paths) for the symbols a sign can carry, each with the size of the box it is
/// drawn in.
/// </summary>
public static class SignSymbols
{
    /// <summary>All of them, by key.</summary>
    public static readonly IReadOnlyDictionary<string, SignSymbol> All =
        new Dictionary<string, SignSymbol>(StringComparer.Ordinal)
        {
            // The direction of travel, in all its forms.
            ["arrow"]             = new SignSymbol("M6,38 H56 V14 L94,50 L56,86 V62 H6 Z", 100, 100),
            ["arrow-long"]        = new SignSymbol("M6,38 H226 V12 L294,50 L226,88 V62 H6 Z", 300, 100),
            ["arrow-double"]      = new SignSymbol("M4,50 L32,20 V38 H68 V20 L96,50 L68,80 V62 H32 V80 Z", 100, 100),
            ["arrow-double-long"] = new SignSymbol("M4,50 L56,14 V38 H244 V14 L296,50 L244,86 V62 H56 V86 Z", 300, 100),
            ["arrow-turn"]        = new SignSymbol("M18,96 V46 Q18,28 36,28 H60 V8 L94,38 L60,68 V48 H40 Q38,48 38,50 V96 Z", 100, 100),
            ["arrow-uturn"]       = new SignSymbol("M14,96 V42 A30,30 0 0 1 74,42 V60 H92 L64,94 L36,60 H54 V42 A10,10 0 0 0 34,42 V96 Z", 100, 100),

            // Warning.
            ["triangle"]       = new SignSymbol("M50,4 Q53,4 55,8 L97,84 Q99,90 93,90 H7 Q1,90 3,84 L45,8 Q47,4 50,4 Z", 100, 100),
            ["triangle-inner"] = new SignSymbol("M50,24 L83,82 H17 Z", 100, 100),
            ["exclamation"]    = new SignSymbol($"M41,8 H59 L55,64 H45 Z {Circle(50, 80, 9)}", 100, 100),

            // People and the things they travel in.
            ["car"]         = new SignSymbol($"M6,60 Q6,48 18,46 L29,28 Q32,24 38,24 H63 Q68,24 71,28 L84,45 Q94,47 94,58 V68 H85 A11,11 0 0 0 63,68 H37 A11,11 0 0 0 15,68 H6 Z M33,45 H47 V31 H39 Z M53,31 V45 H74 L65,31 Z {Circle(26, 70, 8.5)}{Circle(74, 70, 8.5)}", 100, 100),
            ["person"]      = new SignSymbol($"{Circle(52, 12, 9)}M44,25 H60 Q64,25 65,30 L68,52 L80,60 L76,66 L62,58 L60,64 L70,94 H60 L52,72 L44,94 H33 L44,60 L45,42 L36,52 L30,48 L40,30 Q41,25 44,25 Z", 100, 100),
            ["wheelchair"]  = new SignSymbol($"{Circle(42, 11, 8)}M35,23 H46 V48 H67 L78,78 L69,81 L61,59 H35 Z M24,46 A28,28 0 1 0 72,74 L65,70 A20,20 0 1 1 28,54 Z", 100, 100),

            ["cigarette"]   = new SignSymbol("M8,56 H68 V70 H8 Z M71,56 H78 V70 H71 Z M81,56 H92 V70 H81 Z M82,50 C74,42 90,36 82,26 L86,23 C97,35 82,41 89,48 Z", 100, 100),
            ["vape"]        = new SignSymbol($"M10,58 H62 V70 H10 Z M64,56 H80 V72 H64 Z M82,60 H90 V68 H82 Z {Circle(84, 40, 8)}{Circle(72, 32, 6)}{Circle(88, 24, 5)}", 100, 100),
            ["cctv"]        = new SignSymbol("M10,32 L72,18 L78,40 L16,54 Z M78,24 L92,21 L95,34 L81,37 Z M38,50 L46,48 L50,68 H72 V76 H42 Z", 100, 100),

            // Fire, escape.
            ["flame"]       = new SignSymbol("M50,4 C58,22 78,34 78,60 A28,28 0 0 1 22,60 C22,46 30,37 35,29 C37,40 41,46 47,48 C43,33 45,17 50,4 Z", 100, 100),
            ["fire-exit"]   = new SignSymbol($"M58,8 H94 V94 H58 Z M64,88 H88 V14 H64 Z {Circle(32, 14, 8)}M28,26 L43,28 L54,42 L48,47 L41,38 L37,54 L49,64 L45,92 H37 L39,70 L27,62 L19,92 H9 L21,54 L25,39 L17,47 L11,42 Z", 100, 100),
            ["toilets"]     = new SignSymbol($"{Circle(27, 12, 8)}M17,24 H37 Q40,24 40,28 V56 H35 V94 H29.5 V60 H25.5 V94 H20 V56 H14 V28 Q14,24 17,24 Z M48.5,4 H51.5 V96 H48.5 Z {Circle(73, 12, 8)}M67,24 H79 Q82,24 83,28 L92,62 H83 V94 H77.5 V64 H69.5 V94 H64 V62 H54 L63,28 Q64,24 67,24 Z", 100, 100),

            // Tools and time.
            ["wrench"]      = new SignSymbol("M71,6 A23,23 0 0 0 57,44 L12,80 A9,9 0 0 0 25,93 L61,49 A23,23 0 0 0 94,29 L81,41 L66,35 L61,21 L74,9 Z", 100, 100),
            ["clock"]       = new SignSymbol($"{Ring(50, 50, 44, 35)}M46.5,22 H53.5 V47 L71,60 L67,66 L46.5,52 Z", 100, 100),
            ["phone"]       = new SignSymbol("M24,8 H38 L45,30 L35,38 Q43,57 62,65 L70,55 L92,62 V78 Q92,92 77,92 Q20,86 8,24 Q8,8 24,8 Z", 100, 100),
            ["hard-hat"]    = new SignSymbol("M12,70 Q12,32 44,25 V18 H56 V25 Q88,32 88,70 H95 V82 H5 V70 Z", 100, 100),
            ["hi-vis"]      = new SignSymbol("M30,8 H42 L50,24 L58,8 H70 L88,28 V94 H60 V44 L50,54 L40,44 V94 H12 V28 Z M12,62 V70 H40 V62 Z M60,62 V70 H88 V62 Z", 100, 100),
            ["hand"]        = new SignSymbol("M30,94 Q16,72 14,54 Q13,45 20,45 Q26,45 30,58 V20 Q30,13 36,13 Q42,13 42,20 V46 V14 Q42,7 48,7 Q54,7 54,14 V46 V18 Q54,11 60,11 Q66,11 66,18 V50 V28 Q66,21 72,21 Q78,21 78,28 V64 Q78,84 67,94 Z", 100, 100),
            ["forklift"]    = new SignSymbol($"M8,34 H40 L50,62 H60 V18 H67 V80 H58 V70 H52 A10,10 0 0 0 32,70 H30 A10,10 0 0 0 10,70 H8 Z M14,40 V58 H40 L34,40 Z M70,74 H96 V80 H70 Z {Circle(20, 72, 8)}{Circle(42, 72, 8)}", 100, 100),
            ["slip"]        = new SignSymbol($"{Circle(64, 12, 8)}M52,24 L66,28 L60,48 L80,58 L75,65 L56,56 L40,70 L34,64 L46,50 L44,36 L28,46 L24,40 Z M8,86 H92 V92 H8 Z M20,74 Q24,80 20,84 Q16,80 20,74 Z M84,72 Q88,78 84,82 Q80,78 84,72 Z", 100, 100),
            ["step"]        = new SignSymbol($"M6,92 V72 H34 V52 H62 V32 H94 V92 Z {Circle(30, 12, 7)}M26,22 H36 L40,40 L50,44 L48,50 L36,46 L34,52 L42,66 H35 L29,56 L22,66 H15 L26,46 Z", 100, 100),
            ["tick"]        = new SignSymbol("M8,52 L21,39 L40,58 L79,19 L92,32 L40,84 Z", 100, 100),
            ["cross"]       = new SignSymbol("M20,7 L50,37 L80,7 L93,20 L63,50 L93,80 L80,93 L50,63 L20,93 L7,80 L37,50 L7,20 Z", 100, 100),
            ["building"]    = new SignSymbol("M50,6 L95,44 H83 V94 H59 V64 H41 V94 H17 V44 H5 Z", 100, 100),
            ["key"]         = new SignSymbol($"{Ring(26, 50, 20, 9)}M45,45 H94 V55 H86 V68 H77 V55 H69 V64 H60 V55 H45 Z", 100, 100),
            ["info"]        = new SignSymbol($"{Circle(50, 18, 10)}M36,36 H58 V82 H66 V92 H36 V82 H44 V46 H36 Z", 100, 100),
            ["plus"]        = new SignSymbol("M37,8 H63 V37 H92 V63 H63 V92 H37 V63 H8 V37 H37 Z", 100, 100),
            ["bolt"]        = new SignSymbol("M58,4 L20,56 H46 L36,96 L80,38 H54 Z", 100, 100),
            ["truck"]       = new SignSymbol($"M4,28 H60 V72 H4 Z M63,40 H82 L95,57 V72 H63 Z {Circle(20, 74, 9)}{Circle(78, 74, 9)}", 100, 100),
            ["bell"]        = new SignSymbol("M44,12 A6,6 0 0 1 56,12 Q78,20 78,50 V68 L89,79 H11 L22,68 V50 Q22,20 44,12 Z M39,83 A11,11 0 0 0 61,83 Z", 100, 100),
            ["cup"]         = new SignSymbol("M12,28 H70 V60 Q70,84 41,84 Q12,84 12,60 Z M72,34 H80 Q93,34 93,49 Q93,63 79,63 H72 V55 H79 Q85,55 85,49 Q85,42 79,42 H72 Z M8,88 H76 V95 H8 Z", 100, 100),
            ["tyre"]        = new SignSymbol($"{Ring(50, 50, 45, 26)}{Circle(50, 50, 11)}", 100, 100),
            ["drop"]        = new SignSymbol("M50,5 C64,29 80,45 80,63 A30,30 0 0 1 20,63 C20,45 36,29 50,5 Z", 100, 100),
            ["card"]        = new SignSymbol("M8,20 H92 V80 H8 Z M8,32 V44 H92 V32 Z M16,62 V70 H44 V62 Z", 100, 100),
            ["tag"]         = new SignSymbol($"M8,50 L44,14 H88 V58 L52,94 Z {Circle(72, 30, 7, hole: true)}", 100, 100),
            ["door"]        = new SignSymbol("M22,5 H80 V95 H22 Z M29,88 H73 V12 H29 Z M60,47 H68 V56 H60 Z", 100, 100),
            ["dog"]         = new SignSymbol("M14,40 L22,26 L30,34 H58 Q66,34 68,40 L80,40 L88,30 L94,34 L88,46 V54 L80,58 V92 H71 V66 H38 V92 H29 V62 L22,56 V46 Z", 100, 100),
            ["water"]       = new SignSymbol("M4,30 Q16,18 28,30 Q40,42 52,30 Q64,18 76,30 Q88,42 96,30 V42 Q88,54 76,42 Q64,30 52,42 Q40,54 28,42 Q16,30 4,42 Z M4,58 Q16,46 28,58 Q40,70 52,58 Q64,46 76,58 Q88,70 96,58 V70 Q88,82 76,70 Q64,58 52,70 Q40,82 28,70 Q16,58 4,70 Z", 100, 100),
            ["group"]       = new SignSymbol($"{Circle(50, 14, 9)}M40,27 H60 Q65,27 65,32 V58 H58 V94 H52 V62 H48 V94 H42 V58 H35 V32 Q35,27 40,27 Z {Circle(18, 26, 7)}M11,37 H25 Q29,37 29,41 V62 H24 V92 H19.5 V66 H16.5 V92 H12 V62 H7 V41 Q7,37 11,37 Z {Circle(82, 26, 7)}M75,37 H89 Q93,37 93,41 V62 H88 V92 H83.5 V66 H80.5 V92 H76 V62 H71 V41 Q71,37 75,37 Z", 100, 100),
            ["no-turn"]     = new SignSymbol("M18,96 V44 A30,30 0 0 1 78,44 V58 H94 L68,90 L42,58 H58 V44 A10,10 0 0 0 38,44 V96 Z", 100, 100),
            ["shield"]      = new SignSymbol("M50,4 L88,18 V46 Q88,78 50,96 Q12,78 12,46 V18 Z M50,18 L76,28 V46 Q76,70 50,83 Z", 100, 100),
            ["clamp"]       = new SignSymbol($"{Ring(50, 52, 42, 18)}M44,4 H56 V30 H44 Z M44,74 H56 V100 H44 Z M4,46 H30 V58 H4 Z M70,46 H96 V58 H70 Z", 100, 100),
            ["eye"]         = new SignSymbol($"M4,50 Q50,4 96,50 Q50,96 4,50 Z {Circle(50, 50, 18, hole: true)}{Circle(50, 50, 9)}", 100, 100),
            ["pedestrian-path"] = new SignSymbol($"{Circle(36, 12, 8)}M30,24 H44 L50,46 L60,52 L56,58 L46,52 L44,64 L52,92 H43 L37,72 L30,92 H20 L30,60 L31,40 L24,48 L19,44 Z M66,4 H76 V96 H66 Z", 100, 100),
            ["phone-off"]   = new SignSymbol("M24,8 H38 L45,30 L35,38 Q43,57 62,65 L70,55 L92,62 V78 Q92,92 77,92 Q20,86 8,24 Q8,8 24,8 Z", 100, 100),
            ["hours"]       = new SignSymbol($"{Ring(50, 50, 44, 35)}M46.5,20 H53.5 V47 L71,60 L67,66 L46.5,52 Z", 100, 100),
        };

    /// <summary>
    /// Formats a coordinate with at most two decimals and no trailing zeros, always using a dot as
    /// the decimal mark. Under a culture that writes decimals with a comma, 17.5 would come out as
    /// "17,5". Path data already separates x from y with commas, so that would shift every
    /// coordinate after it. For example, 50.0 gives "50", 26 - 8.5 = 17.5 gives "17.5", and 1/3 is
    /// rounded to "0.33".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A filled circle, centred on a point, as two half-arcs.</summary>
    private static string Circle(double cx, double cy, double r, bool hole = false)
    {
        // A hole is wound the other way round, so it cuts out of what it sits on.
        string sweep = hole ? "0" : "1";
        // Starts at the leftmost point, arcs to the rightmost point, then arcs back, because a
        // single SVG arc whose end equals its start draws nothing. Both arcs use the same sweep
        // flag, so together they go once round in one direction. Each half is exactly 180 degrees,
        // so the large-arc flag does not change the shape. For Circle(50, 80, 9) the result is
        // "M41,80 A9,9 0 1 1 59,80 A9,9 0 1 1 41,80 Z ". The trailing space stops the next
        // fragment, such as an M written straight after an interpolated circle, from running into
        // the Z.
        return $"M{N(cx - r)},{N(cy)} A{N(r)},{N(r)} 0 1 {sweep} {N(cx + r)},{N(cy)} A{N(r)},{N(r)} 0 1 {sweep} {N(cx - r)},{N(cy)} Z ";
    }

    /// <summary>A ring, as a circle with a smaller one cut out of it.</summary>
    private static string Ring(double cx, double cy, double outer, double inner) =>
        Circle(cx, cy, outer) + Circle(cx, cy, inner, hole: true);

    /// <summary>
    /// Looks a symbol up by key, failing loudly on one there is no outline for. A silent miss would
    /// mean an empty glyph, which is indistinguishable from a bug in the layout.
    /// </summary>
    public static SignSymbol Get(string key) => All.TryGetValue(key, out SignSymbol symbol)
        ? symbol
        : throw new KeyNotFoundException($"No sign symbol called \"{key}\".");
}
