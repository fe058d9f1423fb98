/*
 * Tests the sign catalogue's data and search, and checks that the category tabs in
 * NewShowroomDialog.xaml match the SignCategory enum one to one and in enum order. The XAML test
 * finds the solution root by walking up from the test output folder.
 */
using System.Text.RegularExpressions;
using BRIREREL.Helpers.SignLibrary;
using Xunit;

namespace BRIREREL.Tests;

public class SignLibraryTests
{
    [Fact]
    public void Every_sign_has_a_unique_id_and_a_symbol_that_resolves()
    {
        Assert.NotEmpty(SignCatalogue.All);
        // If the distinct count equals the total count, no two signs share an Id.
        Assert.Equal(SignCatalogue.All.Count, SignCatalogue.All.Select(s => s.Id).Distinct().Count());
        foreach (var sign in SignCatalogue.All.Where(s => s.Symbol != null))
            Assert.NotEmpty(SignSymbols.Get(sign.Symbol!).Data);
    }

    [Fact]
    public void Search_matches_words_in_any_order_and_the_category_name()
    {
        // Every word must match, in any order; "exit zebra" fails on its second word.
        Assert.Contains(SignCatalogue.Search("exit fire"), s => s.Id == "fire-exit-right");
        Assert.Empty(SignCatalogue.Search("exit zebra"));
        // "arrows" is only in the Directions category's display name.
        Assert.Equal(SignCatalogue.In(SignCategory.Directions), SignCatalogue.Search("arrows", SignCategory.Directions));
        Assert.All(SignCatalogue.Search("", SignCategory.Parking), s => Assert.Equal(SignCategory.Parking, s.Category));
    }

    [Fact]
    public void The_dialog_category_tabs_name_each_category_once()
    {
        // The picker parses each tab's Tag as a SignCategory; a Tag that does not parse shows every sign.
        var xaml = File.ReadAllText(Path.Combine(Root(), "src", "NewShowroomDialog.xaml"));
        var tags = Regex.Matches(xaml, "GroupName=\"Category\"[^>]*?Tag=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        var parsed = tags.Select(t => Enum.TryParse<SignCategory>(t, out var c) ? c : (SignCategory?)null).ToList();
        // Comparing with the full enum list in order catches a missing, repeated, reordered or
        // unparseable tag, since a tag that does not parse becomes null.
        Assert.Equal(Enum.GetValues<SignCategory>().Cast<SignCategory?>(), parsed);
        Assert.All(Enum.GetValues<SignCategory>(), c => Assert.NotEmpty(SignCatalogue.In(c)));
    }

    private static string Root()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "BRIREREL.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
