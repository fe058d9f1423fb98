/*
 * Tests the plate-side models and helpers in isolation: account fields read from stored JSON, a
 * template pair rebuilt onto fresh plates, postcode splitting, the order of the size dropdown and
 * the version label. Each test builds its inputs inline.
 */
using BRIREREL.Helpers;
using BRIREREL.Models;
using Xunit;

namespace BRIREREL.Tests;

public class PlateModelTests
{
    [Fact]
    public void Account_json_is_read_at_the_root_or_under_data_or_user()
    {
        // The root "name" is a number, while the usable name sits under "data" and the email and
        // machine limit sit under "user"; the asserts show that each lookup falls through to these
        // nested objects.
        var user = new UserDetails
        {
            JsonData = "{\"name\":5,\"data\":{\"name\":\"Ann\",\"bsau_prefix\":\"AB1\",\"showroom_enabled\":false," +
                       "\"custom_buttons\":[{\"label\":\"Shop\",\"url\":\"https://shop.test\"},{\"label\":\"NoUrl\"}]}," +
                       "\"user\":{\"email\":\"ann@example.com\",\"machine_limit\":3}}"
        };

        Assert.Equal(("Ann", "ann@example.com", "AB1", 3), (user.Name, user.Email, user.BsauPrefix, user.MachineLimit));
        Assert.False(user.ShowroomEnabled);
        // The button without a url is dropped, so one of the two entries remains.
        Assert.Equal("Shop", Assert.Single(user.CustomButtons).Label);

        // Unparseable JSON gives null fields and an empty button list, but ShowroomEnabled comes
        // back true.
        var broken = new UserDetails { JsonData = "{not json" };
        Assert.Null(broken.Name);
        Assert.True(broken.ShowroomEnabled);
        Assert.Empty(broken.CustomButtons);
    }

    [Fact]
    public void A_template_pair_built_from_two_plates_applies_back_to_both()
    {
        var frontSize = new PlateTemplate { Id = 1, Name = "Oblong" };
        var rearSize = new PlateTemplate { Id = 2, Name = "Square" };
        var front = new RegistrationPlate { DealerName = "Motors", Postcode = "SW1A 1AA", HasBorder = true, BorderColour = "#FF0000", Plate = frontSize, FlagPosition = null };
        // This rear plate has no dealer name, yet after the pair is applied it carries the
        // front's.
        var rear = new RegistrationPlate { HasFlag = true, DealerNameFontSize = 20, Plate = rearSize };

        var pair = RegistrationPlateTemplate.FromRegistrationPlates(front, rear, "Pair");
        // FrontFlagPosition comes back "Both" even though the front's FlagPosition was null.
        Assert.Equal((1, 2, "Both"), (pair.FrontPlateTemplateId, pair.RearPlateTemplateId, pair.FrontFlagPosition));

        var newFront = new RegistrationPlate();
        var newRear = new RegistrationPlate();
        pair.ApplyToRegistrationPlates(newFront, newRear, frontSize, rearSize);

        Assert.Equal(("Motors", "SW1A 1AA", true, "#FF0000"), (newFront.DealerName, newFront.Postcode, newFront.HasBorder, newFront.BorderColour));
        Assert.Equal(("Motors", true, 20.0, rearSize), (newRear.DealerName, newRear.HasFlag, newRear.DealerNameFontSize, newRear.Plate));
    }

    [Theory]
    [InlineData("SW1A 1AA", true, new[] { "SW1A", "1AA" })]
    [InlineData("SW1A1AA", true, new[] { "SW1A", "1AA" })]
    [InlineData("SW1A 1AA", false, new[] { "SW1A 1AA" })]
    [InlineData("AB1", true, new[] { "AB1" })]
    [InlineData("  ", true, new string[0])]
    public void Postcode_splits_into_outward_and_inward_lines(string postcode, bool twoLines, string[] expected)
    {
        Assert.Equal(expected, PostcodeLayout.Split(postcode, twoLines));
    }

    [Fact]
    public void Built_in_sizes_come_first_by_sort_order_then_custom_sizes_as_given()
    {
        var ordered = PlateTemplateOrdering.OrderForDropdown(new List<PlateTemplate>
        {
            new() { Id = 9, Name = "Custom B", IsCustom = true },
            new() { Id = 3, Name = "Square", SortOrder = 2 },
            new() { Id = 8, Name = "Custom A", IsCustom = true },
            new() { Id = 2, Name = "Oblong", SortOrder = 1 },
            new() { Id = 1, Name = "Short", SortOrder = 2 },
        });

        // The two SortOrder 2 entries come out as Short then Square, an order that both their
        // names and their Ids would give; the custom sizes keep their input order, B before A.
        Assert.Equal(new[] { "Oblong", "Short", "Square", "Custom B", "Custom A" }, ordered.Select(t => t.Name));
    }

    [Theory]
    [InlineData(2, 4, 1, "v2.4.1")]
    [InlineData(1, 0, 0, "Development build")]
    [InlineData(1, 0, 7, "v1.0.7")]
    public void Version_is_shown_as_a_release_or_a_development_build(int major, int minor, int build, string expected)
    {
        Assert.Equal(expected, AppVersion.Display(new Version(major, minor, build, 0)));
    }
}
