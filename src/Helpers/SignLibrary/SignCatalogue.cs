/*
 * Holds the fixed set of sign templates as one read-only list, built once by Build when the class
 * is first used. The set is offered whole, narrowed to one category through In, or narrowed by
 * category and typed text through Search. Build appends templates group by group (parking and
 * access, safety, directions, then trading), so list order is the order callers see. Both queries
 * keep that order because Where filters lazily without reordering, and they re-run over All each
 * time they are enumerated. Each template pairs an id, a display title, a category, a style and
 * its main text lines with optional initialiser settings such as a symbol name, symbol text, Small
 * lines, keywords or an accent colour. Site-direction signs are generated in a loop that adds a
 * right and a left version per label and calls Wrap to split long labels over two lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIREREL.Helpers.SignLibrary
{
    /// <summary>
    /// The main set of signs. Everything a forecourt or site wants on
    /// correx: parking, car sales, workshop, warehouse, reception and the
    /// offices behind them.
    /// </summary>
    public static class SignCatalogue
    {
        /// <summary>All the standard signs, in the order the library offers them.</summary>
        public static readonly IReadOnlyList<SignTemplate> All = Build();

        /// <summary>The signs in one group.</summary>
        public static IEnumerable<SignTemplate> In(SignCategory category) => All.Where(s => s.Category == category);

        /// <summary>Signs matching the text typed in search, and optionally a group.</summary>
        public static IEnumerable<SignTemplate> Search(string text, SignCategory? category = null) =>
            All.Where(s => (!category.HasValue || s.Category == category.Value) && s.Matches(text));

        private const SignCategory P = SignCategory.Parking;
        private const SignCategory S = SignCategory.Safety;
        private const SignCategory D = SignCategory.Directions;
        private const SignCategory B = SignCategory.Business;

        /// <summary>
        /// Hex colour strings used as Accent on banner-style signs. Because they are const fields
        /// they are compile-time values, so Build can read them while All is being initialised,
        /// even though they are declared after it.
        /// </summary>
        private const string Navy = "#1E3A8A";
        private const string Red = "#C8102E";
        private const string Green = "#0B8A47";
        private const string Amber = "#D97706";
        private const string Charcoal = "#1F2937";

        /// <summary>
        /// Creates a new list and appends every template in display order; the result is assigned
        /// once to All. Moving an Add call therefore moves that sign in the library and in every In
        /// and Search result. Ids are written out by hand except in the site-direction loop, which
        /// derives them. A new id should be checked against both the literal ids and the loop's
        /// key-plus-"-right" and key-plus-"-left" forms.
        /// </summary>
        private static List<SignTemplate> Build()
        {
            var s = new List<SignTemplate>();

            // ---- Parking and access ----------------------------------------

            s.Add(new SignTemplate("no-parking", "No parking", SignCategory.Parking, SignStyle.Prohibition,
                new[] { "NO", "PARKING" }) { Symbol = "car" });

            // The main text is the single headline and the qualifying wording goes in Small.
            // SmallShare is set to 0.45 here, for a two-line Small, while the single-line Small on
            // the next sign leaves it unset.
            s.Add(new SignTemplate("no-parking-entrance", "No parking: entrance in constant use", SignCategory.Parking, SignStyle.Prohibition,
                new[] { "NO PARKING" }) { Symbol = "car", Small = new[] { "ENTRANCE IN", "CONSTANT USE" }, SmallShare = 0.45 });

            s.Add(new SignTemplate("no-parking-24", "No parking at any time", SignCategory.Parking, SignStyle.Prohibition,
                new[] { "NO PARKING" }) { Symbol = "car", Small = new[] { "AT ANY TIME" } });

            // Information signs in this group carry a letter in SymbolText rather than a named
            // Symbol. Keywords lists an extra term, here "car park", which appears in neither the
            // title nor the text lines.
            s.Add(new SignTemplate("private-parking", "Private parking", SignCategory.Parking, SignStyle.Information,
                new[] { "PRIVATE", "PARKING" }) { SymbolText = "P", Keywords = new[] { "car park" } });

            s.Add(new SignTemplate("customer-parking", "Customer parking only", SignCategory.Parking, SignStyle.Information,
                new[] { "CUSTOMER", "PARKING ONLY" }) { SymbolText = "P" });

            s.Add(new SignTemplate("staff-parking", "Staff parking only", SignCategory.Parking, SignStyle.Information,
                new[] { "STAFF", "PARKING ONLY" }) { SymbolText = "P" });

            s.Add(new SignTemplate("visitor-parking", "Visitor parking", SignCategory.Parking, SignStyle.Information,
                new[] { "VISITOR", "PARKING" }) { SymbolText = "P" });

            // Uses a named wheelchair symbol instead of the P used by the other information
            // parking signs, and lists "blue badge" and "accessible" as keywords.
            s.Add(new SignTemplate("disabled-parking", "Disabled parking", SignCategory.Parking, SignStyle.Information,
                new[] { "DISABLED", "PARKING" }) { Symbol = "wheelchair", Keywords = new[] { "blue badge", "accessible" } });

            // Small holds a fixed run of underscores after BAY rather than a number, so every copy
            // made from this template carries the same blank.
            s.Add(new SignTemplate("reserved-bay", "Reserved parking bay", SignCategory.Parking, SignStyle.Information,
                new[] { "RESERVED" }) { SymbolText = "P", Small = new[] { "BAY  ______" } });

            s.Add(new SignTemplate("permit-holders", "Permit holders only", SignCategory.Parking, SignStyle.Information,
                new[] { "PERMIT", "HOLDERS ONLY" }) { SymbolText = "P" });

            // The bolt symbol and the "electric" keyword set this apart from the P-lettered
            // parking signs around it.
            s.Add(new SignTemplate("ev-charging", "Electric vehicle charging only", SignCategory.Parking, SignStyle.Information,
                new[] { "EV CHARGING", "ONLY" }) { Symbol = "bolt", Keywords = new[] { "electric" } });

            s.Add(new SignTemplate("pay-and-display", "Pay and display", SignCategory.Parking, SignStyle.Information,
                new[] { "PAY AND", "DISPLAY" }) { SymbolText = "P" });

            s.Add(new SignTemplate("car-park", "Car park", SignCategory.Parking, SignStyle.Information,
                new[] { "CAR PARK" }) { SymbolText = "P" });
            // Right and left versions share the same text and arrow. The right one sets
            // SymbolOnRight and the left one sets SymbolMirror instead, and the text-and-arrow
            // pairs further down follow the same pattern.
            s.Add(new SignTemplate("car-park-right", "Car park (arrow right)", SignCategory.Parking, SignStyle.Plain,
                new[] { "CAR PARK" }) { Symbol = "arrow", SymbolOnRight = true });
            s.Add(new SignTemplate("car-park-left", "Car park (arrow left)", SignCategory.Parking, SignStyle.Plain,
                new[] { "CAR PARK" }) { Symbol = "arrow", SymbolMirror = true });

            // Banner-style signs set no Symbol and take an Accent from the colour constants
            // instead; red marks this one.
            s.Add(new SignTemplate("car-park-full", "Car park full", SignCategory.Parking, SignStyle.Banner,
                new[] { "CAR PARK", "FULL" }) { Accent = Red });

            // A prohibition with the car symbol, plus "access" as a keyword that the title and
            // text lack.
            s.Add(new SignTemplate("keep-clear", "Keep clear", SignCategory.Parking, SignStyle.Prohibition,
                new[] { "KEEP", "CLEAR" }) { Symbol = "car", Keywords = new[] { "access" } });

            s.Add(new SignTemplate("no-waiting", "No waiting", SignCategory.Parking, SignStyle.Prohibition,
                new[] { "NO", "WAITING" }) { Symbol = "car" });

            // Entrance and exit cross-link through keywords. Entrance lists "in" and exit lists
            // "out", while the short IN and OUT signs below list "entrance" and "exit".
            s.Add(new SignTemplate("entrance", "Entrance", SignCategory.Parking, SignStyle.Plain,
                new[] { "ENTRANCE" }) { Symbol = "arrow", SymbolOnRight = true, Keywords = new[] { "in" } });

            s.Add(new SignTemplate("exit", "Exit", SignCategory.Parking, SignStyle.Plain,
                new[] { "EXIT" }) { Symbol = "arrow", SymbolOnRight = true, Keywords = new[] { "out" } });

            s.Add(new SignTemplate("in", "In", SignCategory.Parking, SignStyle.Plain,
                new[] { "IN" }) { Symbol = "arrow", SymbolOnRight = true, Keywords = new[] { "entrance" } });

            s.Add(new SignTemplate("out", "Out", SignCategory.Parking, SignStyle.Plain,
                new[] { "OUT" }) { Symbol = "arrow", SymbolOnRight = true, Keywords = new[] { "exit" } });

            s.Add(new SignTemplate("one-way", "One way", SignCategory.Parking, SignStyle.Plain,
                new[] { "ONE WAY" }) { Symbol = "arrow", SymbolOnRight = true });

            // Slow and dead slow use Warning style with the car symbol, unlike the prohibition
            // signs above that share the same symbol.
            s.Add(new SignTemplate("slow", "Slow", SignCategory.Parking, SignStyle.Warning,
                new[] { "SLOW" }) { Symbol = "car" });

            s.Add(new SignTemplate("dead-slow", "Dead slow", SignCategory.Parking, SignStyle.Warning,
                new[] { "DEAD", "SLOW" }) { Symbol = "car" });

            // Limit signs put the number in SymbolText and keep only MPH as text. The three speed
            // templates differ only in that number, their id and their title, and share the
            // keyword "speed limit".
            s.Add(new SignTemplate("speed-5", "5 mph speed limit", SignCategory.Parking, SignStyle.Limit,
                new[] { "MPH" }) { SymbolText = "5", Keywords = new[] { "speed limit" } });
            s.Add(new SignTemplate("speed-10", "10 mph speed limit", SignCategory.Parking, SignStyle.Limit,
                new[] { "MPH" }) { SymbolText = "10", Keywords = new[] { "speed limit" } });
            s.Add(new SignTemplate("speed-15", "15 mph speed limit", SignCategory.Parking, SignStyle.Limit,
                new[] { "MPH" }) { SymbolText = "15", Keywords = new[] { "speed limit" } });

            // Warning style with its own clamp symbol; the removal sign after it is a prohibition
            // that moves its second clause into Small.
            s.Add(new SignTemplate("clamping", "Wheel clamping in operation", SignCategory.Parking, SignStyle.Warning,
                new[] { "WHEEL CLAMPING", "IN OPERATION" }) { Symbol = "clamp" });

            s.Add(new SignTemplate("vehicles-removed", "Unauthorised vehicles will be removed", SignCategory.Parking, SignStyle.Prohibition,
                new[] { "UNAUTHORISED VEHICLES" }) { Symbol = "car", Small = new[] { "WILL BE REMOVED" } });

            // Uses a dedicated no-turn symbol rather than the car symbol shared by the other
            // parking prohibitions.
            s.Add(new SignTemplate("no-turning", "No turning", SignCategory.Parking, SignStyle.Prohibition,
                new[] { "NO", "TURNING" }) { Symbol = "no-turn" });

            // ---- Safety and conduct ----------------------------------------

            s.Add(new SignTemplate("warning", "Warning", SignCategory.Safety, SignStyle.Warning,
                new[] { "WARNING" }) { Symbol = "exclamation" });
            // Warning, danger and caution share the exclamation symbol and differ only in their
            // single word.
            s.Add(new SignTemplate("danger", "Danger", SignCategory.Safety, SignStyle.Warning,
                new[] { "DANGER" }) { Symbol = "exclamation" });
            s.Add(new SignTemplate("caution", "Caution", SignCategory.Safety, SignStyle.Warning,
                new[] { "CAUTION" }) { Symbol = "exclamation" });

            // Same CAUTION headline as the sign above but with a slip symbol, WET FLOOR as Small
            // and a SmallShare of 0.4.
            s.Add(new SignTemplate("wet-floor", "Caution wet floor", SignCategory.Safety, SignStyle.Warning,
                new[] { "CAUTION" }) { Symbol = "slip", Small = new[] { "WET FLOOR" }, SmallShare = 0.4 });

            s.Add(new SignTemplate("mind-step", "Mind the step", SignCategory.Safety, SignStyle.Warning,
                new[] { "MIND", "THE STEP" }) { Symbol = "step" });

            // The keyword "camera" is listed because neither the title nor the text contains it.
            s.Add(new SignTemplate("cctv", "CCTV in operation", SignCategory.Safety, SignStyle.Warning,
                new[] { "CCTV", "IN OPERATION" }) { Symbol = "cctv", Keywords = new[] { "camera" } });

            s.Add(new SignTemplate("forklifts", "Forklift trucks operating", SignCategory.Safety, SignStyle.Warning,
                new[] { "FORKLIFT TRUCKS", "OPERATING" }) { Symbol = "forklift" });

            s.Add(new SignTemplate("deep-water", "Deep water", SignCategory.Safety, SignStyle.Warning,
                new[] { "DEEP", "WATER" }) { Symbol = "water" });

            s.Add(new SignTemplate("guard-dogs", "Guard dogs on patrol", SignCategory.Safety, SignStyle.Warning,
                new[] { "GUARD DOGS", "ON PATROL" }) { Symbol = "dog" });

            s.Add(new SignTemplate("fire-risk", "Fire risk", SignCategory.Safety, SignStyle.Warning,
                new[] { "FIRE", "RISK" }) { Symbol = "flame", Keywords = new[] { "flammable" } });

            // No smoking and no vaping are separate templates with separate symbols; the vaping
            // one adds "e-cigarette" as a keyword.
            s.Add(new SignTemplate("no-smoking", "No smoking", SignCategory.Safety, SignStyle.Prohibition,
                new[] { "NO", "SMOKING" }) { Symbol = "cigarette" });

            s.Add(new SignTemplate("no-vaping", "No vaping", SignCategory.Safety, SignStyle.Prohibition,
                new[] { "NO", "VAPING" }) { Symbol = "vape", Keywords = new[] { "e-cigarette" } });

            s.Add(new SignTemplate("no-entry", "No entry", SignCategory.Safety, SignStyle.Prohibition,
                new[] { "NO", "ENTRY" }) { Symbol = "person" });

            // Authorised-only, staff-only and private all reuse the person symbol from no entry.
            // Private is the one that adds a Small line.
            s.Add(new SignTemplate("authorised-only", "Authorised personnel only", SignCategory.Safety, SignStyle.Prohibition,
                new[] { "AUTHORISED", "PERSONNEL ONLY" }) { Symbol = "person" });

            s.Add(new SignTemplate("staff-only", "Staff only", SignCategory.Safety, SignStyle.Prohibition,
                new[] { "STAFF", "ONLY" }) { Symbol = "person" });

            s.Add(new SignTemplate("private", "Private", SignCategory.Safety, SignStyle.Prohibition,
                new[] { "PRIVATE" }) { Symbol = "person", Small = new[] { "NO UNAUTHORISED ACCESS" } });

            s.Add(new SignTemplate("keep-out", "Keep out", SignCategory.Safety, SignStyle.Prohibition,
                new[] { "KEEP", "OUT" }) { Symbol = "hand" });

            s.Add(new SignTemplate("no-mobile", "No mobile phones", SignCategory.Safety, SignStyle.Prohibition,
                new[] { "NO MOBILE", "PHONES" }) { Symbol = "phone" });

            // Mandatory style; hard hats and hi-vis share the keyword "ppe", and hi-vis adds
            // "vest".
            s.Add(new SignTemplate("hard-hats", "Hard hats must be worn", SignCategory.Safety, SignStyle.Mandatory,
                new[] { "HARD HATS", "MUST BE WORN" }) { Symbol = "hard-hat", Keywords = new[] { "ppe" } });

            s.Add(new SignTemplate("hi-vis", "Hi-vis must be worn", SignCategory.Safety, SignStyle.Mandatory,
                new[] { "HI-VIS", "MUST BE WORN" }) { Symbol = "hi-vis", Keywords = new[] { "ppe", "vest" } });

            s.Add(new SignTemplate("pedestrians", "Pedestrians use footpath", SignCategory.Safety, SignStyle.Mandatory,
                new[] { "PEDESTRIANS", "USE FOOTPATH" }) { Symbol = "pedestrian-path" });

            s.Add(new SignTemplate("keep-door-closed", "Fire door: keep closed", SignCategory.Safety, SignStyle.Mandatory,
                new[] { "FIRE DOOR", "KEEP CLOSED" }) { Symbol = "door" });

            // Unlike the text-and-arrow pairs, the right fire exit sets no SymbolOnRight. The left
            // one differs only by SymbolMirror, and the keep-clear version below uses the
            // unmirrored symbol.
            s.Add(new SignTemplate("fire-exit-right", "Fire exit (right)", SignCategory.Safety, SignStyle.SafeCondition,
                new[] { "FIRE EXIT" }) { Symbol = "fire-exit" });
            s.Add(new SignTemplate("fire-exit-left", "Fire exit (left)", SignCategory.Safety, SignStyle.SafeCondition,
                new[] { "FIRE EXIT" }) { Symbol = "fire-exit", SymbolMirror = true });
            s.Add(new SignTemplate("fire-exit-keep-clear", "Fire exit keep clear", SignCategory.Safety, SignStyle.SafeCondition,
                new[] { "FIRE EXIT", "KEEP CLEAR" }) { Symbol = "fire-exit" });
            s.Add(new SignTemplate("assembly-point", "Fire assembly point", SignCategory.Safety, SignStyle.SafeCondition,
                new[] { "FIRE", "ASSEMBLY POINT" }) { Symbol = "group" });
            s.Add(new SignTemplate("first-aid", "First aid", SignCategory.Safety, SignStyle.SafeCondition,
                new[] { "FIRST AID" }) { Symbol = "plus" });

            // Sits in the Safety category but uses Banner style with a red accent and no symbol,
            // like the trading banners.
            s.Add(new SignTemplate("emergency-stop", "Emergency stop", SignCategory.Safety, SignStyle.Banner,
                new[] { "EMERGENCY", "STOP" }) { Accent = Red });

            // ---- Directions ------------------------------------------------

            s.Add(new SignTemplate("arrow-right", "Arrow right", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow" });
            // Pure arrow signs pass an empty text array. Arrow-right is the plain symbol and
            // arrow-left is its mirror rather than a rotation.
            s.Add(new SignTemplate("arrow-left", "Arrow left", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow", SymbolMirror = true });
            // Going by the titles, negative SymbolRotation values are the upward ones: up is -90,
            // up-right -45 and up-left -135. Down, down-right and down-left take +90, +45 and
            // +135.
            s.Add(new SignTemplate("arrow-up", "Arrow up (straight on)", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow", SymbolRotation = -90, Keywords = new[] { "ahead" } });
            s.Add(new SignTemplate("arrow-down", "Arrow down", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow", SymbolRotation = 90 });
            s.Add(new SignTemplate("arrow-up-right", "Arrow up and right", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow", SymbolRotation = -45, Keywords = new[] { "diagonal" } });
            s.Add(new SignTemplate("arrow-up-left", "Arrow up and left", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow", SymbolRotation = -135, Keywords = new[] { "diagonal" } });
            s.Add(new SignTemplate("arrow-down-right", "Arrow down and right", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow", SymbolRotation = 45, Keywords = new[] { "diagonal" } });
            s.Add(new SignTemplate("arrow-down-left", "Arrow down and left", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow", SymbolRotation = 135, Keywords = new[] { "diagonal" } });
            // The double arrow is its own symbol; the up-down version below is the same symbol
            // with a rotation of 90.
            s.Add(new SignTemplate("arrow-left-right", "Arrow both ways (left and right)", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow-double", Keywords = new[] { "double" } });
            s.Add(new SignTemplate("arrow-up-down", "Arrow both ways (up and down)", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow-double", SymbolRotation = 90, Keywords = new[] { "double" } });
            // Turn-left mirrors the turn-right symbol, while u-turn uses a separate symbol. All
            // three list "arrow" as a keyword because their titles lack it.
            s.Add(new SignTemplate("turn-right", "Turn right", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow-turn", Keywords = new[] { "arrow" } });
            s.Add(new SignTemplate("turn-left", "Turn left", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow-turn", SymbolMirror = true, Keywords = new[] { "arrow" } });
            s.Add(new SignTemplate("u-turn", "U-turn", SignCategory.Directions, SignStyle.Plain,
                Array.Empty<string>()) { Symbol = "arrow-uturn", Keywords = new[] { "arrow", "turn round" } });

            // Same right/left pattern as the car park pair: SymbolOnRight for right, SymbolMirror
            // for left, with identical text.
            s.Add(new SignTemplate("this-way-right", "This way (right)", SignCategory.Directions, SignStyle.Plain,
                new[] { "THIS WAY" }) { Symbol = "arrow", SymbolOnRight = true });
            s.Add(new SignTemplate("this-way-left", "This way (left)", SignCategory.Directions, SignStyle.Plain,
                new[] { "THIS WAY" }) { Symbol = "arrow", SymbolMirror = true });

            // Both way-out versions list "exit" as a keyword, which links them with the exit sign
            // in the parking group.
            s.Add(new SignTemplate("way-out-right", "Way out (right)", SignCategory.Directions, SignStyle.Plain,
                new[] { "WAY OUT" }) { Symbol = "arrow", SymbolOnRight = true, Keywords = new[] { "exit" } });
            s.Add(new SignTemplate("way-out-left", "Way out (left)", SignCategory.Directions, SignStyle.Plain,
                new[] { "WAY OUT" }) { Symbol = "arrow", SymbolMirror = true, Keywords = new[] { "exit" } });

            // ---- Directing people around a site ----------------------------

            // Each of these comes as a pair, pointing right and left.
            foreach (var (key, label) in new[]
            {
                ("reception", "RECEPTION"),
                ("toilets", "TOILETS"),
                ("deliveries", "DELIVERIES"),
                ("goods-in", "GOODS IN"),
                ("workshop", "WORKSHOP"),
                ("showroom", "SHOWROOM"),
                ("office", "OFFICE"),
                ("waiting-area", "CUSTOMER WAITING AREA"),
                ("valeting-dir", "VALETING"),
                ("service-reception", "SERVICE RECEPTION"),
            })
            {
                // Upper-cases the first character and lower-cases the rest, so "CUSTOMER WAITING
                // AREA" becomes "Customer waiting area" and "GOODS IN" becomes "Goods in". Every
                // label in the array is non-empty, which label[0] needs.
                var title = char.ToUpperInvariant(label[0]) + label.Substring(1).ToLowerInvariant();
                // Ids are the key plus "-right" or "-left", and the right version is added first.
                // This way "toilets" yields "toilets-right" and "toilets-left", leaving the plain
                // "toilets" id for the symbol sign after the loop. The key "valeting-dir" keeps
                // these ids apart from the "valeting" trading sign, while the title is still built
                // from the label as "Valeting (right)".
                s.Add(new SignTemplate(key + "-right", title + " (right)", SignCategory.Directions, SignStyle.Plain,
                    Wrap(label)) { Symbol = "arrow", SymbolOnRight = true });
                // Wrap is called again for the left version, so each template receives its own
                // array.
                s.Add(new SignTemplate(key + "-left", title + " (left)", SignCategory.Directions, SignStyle.Plain,
                    Wrap(label)) { Symbol = "arrow", SymbolMirror = true });
            }

            // A second toilets sign with a symbol and no arrow, searchable by "wc" and "loo".
            s.Add(new SignTemplate("toilets", "Toilets", SignCategory.Directions, SignStyle.Plain,
                new[] { "TOILETS" }) { Symbol = "toilets", Keywords = new[] { "wc", "loo" } });
            // Uses Information style with the info symbol; its id avoids the "reception-right" and
            // "reception-left" ids made by the loop.
            s.Add(new SignTemplate("reception-info", "Reception", SignCategory.Directions, SignStyle.Information,
                new[] { "RECEPTION" }) { Symbol = "info" });
            s.Add(new SignTemplate("deliveries-truck", "Deliveries", SignCategory.Directions, SignStyle.Plain,
                new[] { "DELIVERIES" }) { Symbol = "truck", Keywords = new[] { "goods in" } });
            // The text is split by hand as CUSTOMER / WAITING AREA, whereas Wrap on the same label
            // in the loop gives CUSTOMER WAITING / AREA.
            s.Add(new SignTemplate("waiting-area", "Customer waiting area", SignCategory.Directions, SignStyle.Plain,
                new[] { "CUSTOMER", "WAITING AREA" }) { Symbol = "cup" });

            // ---- Trading and car sales -------------------------------------

            s.Add(new SignTemplate("open", "Open", SignCategory.Business, SignStyle.Banner,
                new[] { "OPEN" }) { Accent = Green });
            // Open and closed are Banner signs told apart by their green and red accents.
            s.Add(new SignTemplate("closed", "Closed", SignCategory.Business, SignStyle.Banner,
                new[] { "CLOSED" }) { Accent = Red });

            // Set with a multi-line initialiser. Small carries three fixed lines of sample hours,
            // and SmallShare is 0.7, the highest value set in this list.
            s.Add(new SignTemplate("opening-hours", "Opening hours", SignCategory.Business, SignStyle.Plain,
                new[] { "OPENING HOURS" })
            {
                Symbol = "hours",
                Small = new[] { "MON - FRI   8:30 - 17:30", "SATURDAY   9:00 - 16:00", "SUNDAY   CLOSED" },
                SmallShare = 0.7,
            });

            // Sale and sold use red, while reserved and under offer below use amber. This
            // "reserved" id is separate from the parking "reserved-bay", although both show
            // RESERVED.
            s.Add(new SignTemplate("sale", "Sale", SignCategory.Business, SignStyle.Banner,
                new[] { "SALE" }) { Accent = Red });
            s.Add(new SignTemplate("sold", "Sold", SignCategory.Business, SignStyle.Banner,
                new[] { "SOLD" }) { Accent = Red });
            s.Add(new SignTemplate("reserved", "Reserved", SignCategory.Business, SignStyle.Banner,
                new[] { "RESERVED" }) { Accent = Amber });
            s.Add(new SignTemplate("under-offer", "Under offer", SignCategory.Business, SignStyle.Banner,
                new[] { "UNDER", "OFFER" }) { Accent = Amber });
            // The "px" keyword is listed because neither the title nor the text contains it.
            s.Add(new SignTemplate("part-exchange", "Part exchange welcome", SignCategory.Business, SignStyle.Banner,
                new[] { "PART EXCHANGE", "WELCOME" }) { Accent = Navy, Keywords = new[] { "px" } });
            s.Add(new SignTemplate("finance", "Finance available", SignCategory.Business, SignStyle.Banner,
                new[] { "FINANCE", "AVAILABLE" }) { Accent = Navy });
            // MOT and servicing share the wrench symbol and each adds one Small line.
            s.Add(new SignTemplate("mot", "MOT while you wait", SignCategory.Business, SignStyle.Plain,
                new[] { "MOT" }) { Symbol = "wrench", Small = new[] { "WHILE YOU WAIT" } });
            s.Add(new SignTemplate("servicing", "Servicing", SignCategory.Business, SignStyle.Plain,
                new[] { "SERVICING" }) { Symbol = "wrench", Small = new[] { "ALL MAKES AND MODELS" } });
            s.Add(new SignTemplate("tyres", "Tyres fitted", SignCategory.Business, SignStyle.Plain,
                new[] { "TYRES", "FITTED" }) { Symbol = "tyre" });
            s.Add(new SignTemplate("valeting", "Valeting", SignCategory.Business, SignStyle.Plain,
                new[] { "VALETING" }) { Symbol = "drop", Small = new[] { "INSIDE AND OUT" } });
            s.Add(new SignTemplate("welcome", "Welcome", SignCategory.Business, SignStyle.Banner,
                new[] { "WELCOME" }) { Accent = Navy });
            s.Add(new SignTemplate("ring-bell", "Please ring for attention", SignCategory.Business, SignStyle.Plain,
                new[] { "PLEASE RING", "FOR ATTENTION" }) { Symbol = "bell" });
            s.Add(new SignTemplate("back-soon", "Back in 5 minutes", SignCategory.Business, SignStyle.Plain,
                new[] { "BACK IN", "5 MINUTES" }) { Symbol = "clock" });
            s.Add(new SignTemplate("card-accepted", "Cash and card accepted", SignCategory.Business, SignStyle.Plain,
                new[] { "CASH & CARD", "ACCEPTED" }) { Symbol = "card", Keywords = new[] { "payment" } });
            // The main text is a pound sign followed by a blank run of underscores, with OR
            // NEAREST OFFER as Small.
            s.Add(new SignTemplate("price-board", "Price board", SignCategory.Business, SignStyle.Plain,
                new[] { "£ ______" }) { Symbol = "tag", Small = new[] { "OR NEAREST OFFER" }, Keywords = new[] { "price" } });

            // Charcoal is used as an accent only by this sign.
            s.Add(new SignTemplate("ask-about", "Ask about this car", SignCategory.Business, SignStyle.Banner,
                new[] { "ASK ABOUT", "THIS CAR" }) { Accent = Charcoal });
            s.Add(new SignTemplate("for-sale", "For sale", SignCategory.Business, SignStyle.Banner,
                new[] { "FOR SALE" }) { Accent = Red });
            s.Add(new SignTemplate("just-arrived", "Just arrived", SignCategory.Business, SignStyle.Banner,
                new[] { "JUST", "ARRIVED" }) { Accent = Green });
            // Key and building symbols close the trading group; the "office-building" id stays
            // apart from the loop's "office-right" and "office-left".
            s.Add(new SignTemplate("keys-office", "Keys in the office", SignCategory.Business, SignStyle.Plain,
                new[] { "KEYS AVAILABLE", "IN THE OFFICE" }) { Symbol = "key" });
            s.Add(new SignTemplate("office-building", "Office", SignCategory.Business, SignStyle.Plain,
                new[] { "OFFICE" }) { Symbol = "building" });

            // Returned as a List, which All holds typed as IReadOnlyList.
            return s;
        }

        /// <summary>Splits a label of three or more words over two lines.</summary>
        private static string[] Wrap(string words)
        {
            // Counts words by splitting on single spaces; every loop label uses single spaces, so
            // "CUSTOMER WAITING AREA" gives three words.
            var w = words.Split(' ');
            // One- and two-word labels, such as "SERVICE RECEPTION" and "GOODS IN", come back as
            // one line holding the original string. An empty string also lands here, as one empty
            // line.
            if (w.Length < 3) return new[] { words };
            // Halves the word count, rounding up, so on odd counts the first line takes the extra
            // word. Three words give cut 2, that is CUSTOMER WAITING / AREA; four give 2 and 2;
            // five give 3 and 2.
            var cut = (w.Length + 1) / 2;
            // Take and Skip with the same cut split the words with no overlap or loss, and joining
            // each half with single spaces rebuilds the two lines.
            return new[] { string.Join(" ", w.Take(cut)), string.Join(" ", w.Skip(cut)) };
        }
    }
}
