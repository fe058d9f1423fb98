/*
 * Runs ApiService and RegistrationCheckService against the running portal fixture. Each test first
 * calls SignInDefaultDatabase. The services are then built without arguments and read their
 * sign-in state, including the access token, from that local database. One portal is shared across
 * the whole test collection, so its in-memory state, such as an account's print count, carries
 * over between tests. For that reason the assertions are written to hold whatever earlier tests
 * have done.
 */
using BRIREREL.Models;
using BRIREREL.Services;
using Xunit;

namespace BRIREREL.Tests;

/// <summary>ApiService and RegistrationCheckService against the stand-in portal.</summary>
[Collection(PortalCollection.Name)]
public sealed class ApiServiceTests
{
    /// <summary>
    /// The fixture is shared by the collection, so portal-side data outlives a single test.
    /// </summary>
    private readonly PortalFixture _portal;

    public ApiServiceTests(PortalFixture portal) => _portal = portal;

    [Fact]
    public async Task Template_pairs_uploaded_come_back_on_fetch()
    {
        // The database returned here is the local store that SyncPlateTemplatesAsync reads the
        // pairs from.
        var db = _portal.SignInDefaultDatabase();
        var pairs = new List<RegistrationPlateTemplate>
        {
            new() { Name = "Showroom", DealerName = "Example Motors", Postcode = "AB1 2CD", FrontPlateTemplateId = 1,
                RearPlateTemplateId = 3, FrontHasBorder = true, FrontBorderThickness = 2, RearFlagPosition = "Top" },
            new() { Name = "Bike", FrontPlateTemplateId = 4, RearPlateTemplateId = 4 },
        };
        // Sets exactly these two pairs as the local list, so the sync below sends two.
        db.ReplaceAllRegistrationPlateTemplates(pairs);
        using var api = new ApiService();

        // The portal replaces the account's whole list on sync. CreatedCount is therefore 2 even
        // if an earlier test had uploaded other pairs.
        var sync = await api.SyncPlateTemplatesAsync();
        Assert.True(sync.IsSuccess, sync.ErrorMessage);
        Assert.Equal(2, sync.CreatedCount);
        // Both sides are sorted because only the set of returned guids is checked, not their
        // order.
        Assert.Equal(pairs.Select(p => p.Guid.ToString()).Order(), sync.CreatedTemplates.Order());

        var fetched = await api.FetchPlateTemplatesAsync();
        Assert.True(fetched.IsSuccess, fetched.ErrorMessage);
        Assert.Equal(2, fetched.Templates.Count);
        // Assert.Single with a predicate fails on no match and also on more than one match, so a
        // duplicated guid would fail here.
        var back = Assert.Single(fetched.Templates, t => t.Guid == pairs[0].Guid);
        // The tuple compares all eight round-tripped fields in one assertion, and a failure prints
        // both whole tuples.
        Assert.Equal(("Showroom", "Example Motors", "AB1 2CD", 1, 3, true, 2, "Top"),
            (back.Name, back.DealerName, back.Postcode, back.FrontPlateTemplateId, back.RearPlateTemplateId,
             back.FrontHasBorder, back.FrontBorderThickness, back.RearFlagPosition));
    }

    [Fact]
    public async Task The_plate_catalogue_is_fetched()
    {
        _portal.SignInDefaultDatabase();
        using var api = new ApiService();

        var result = await api.FetchPhysicalPlateTemplatesAsync();

        Assert.True(result.IsSuccess, result.ErrorMessage);
        // The catalogue is served exactly as stored in the portal's data, and the ids are expected
        // in the order 1 to 4.
        Assert.Equal(new[] { 1, 2, 3, 4 }, result.PlateTemplates.Select(p => p.Id));
        // Index 3 is the fourth entry, the one with id 4.
        var bike = result.PlateTemplates[3];
        Assert.Equal((229, 178, 2, "Motorcycle"), (bike.WidthMm, bike.HeightMm, bike.NumberOfLines, bike.FontName));
    }

    [Fact]
    public async Task Print_jobs_sent_are_counted_for_the_account()
    {
        _portal.SignInDefaultDatabase();
        using var api = new ApiService();

        var first = await api.SyncPrintCountAsync([new PrintJob { PrinterName = "Plate printer" }]);
        var second = await api.SyncPrintCountAsync([new PrintJob { PrinterName = "Plate printer" }, new PrintJob()]);

        Assert.True(first.IsSuccess, first.ErrorMessage);
        Assert.True(second.IsSuccess, second.ErrorMessage);
        // The print counts are checked relative to each other because earlier tests may already
        // have added prints to this account. For example, if the first call reports 5, the second,
        // which sends two jobs, must report 7.
        Assert.Equal(first.SyncedCount + 2, second.SyncedCount);
    }

    [Fact]
    public async Task A_refused_token_is_removed_and_asks_for_a_new_sign_in()
    {
        var db = _portal.SignInDefaultDatabase();
        // Replaces the token stored by the sign-in with one the portal never issued, so the portal
        // answers 401.
        db.SaveAccessToken("not-a-token-the-portal-issued");
        using var api = new ApiService();

        var result = await api.FetchPlateTemplatesAsync();

        Assert.False(result.IsSuccess);
        Assert.True(result.RequiresReauthentication);
        // The test checks that the refusal also removes the stored token, not just that the call
        // fails.
        Assert.Null(db.GetAppSetting("access_token"));
    }

    [Fact]
    public async Task A_registration_is_looked_up_and_an_unknown_one_is_not_found()
    {
        _portal.SignInDefaultDatabase();
        // The service is not in a using statement; Dispose is called after both lookups and before
        // the assertions.
        var service = new RegistrationCheckService();

        // The portal removes spaces and upper-cases the registration before comparing, so the
        // spaced form is looked up as "AB12CDE".
        var found = await service.CheckRegistrationAsync("AB12 CDE");
        var unknown = await service.CheckRegistrationAsync("ZZ99 ZZZ");
        service.Dispose();

        Assert.True(found.IsSuccess, found.ErrorMessage);
        // ParsedData holds the whole response body, so the vehicle's make sits under "data".
        Assert.Equal("FORD", found.ParsedData!.Value.GetProperty("data").GetProperty("make").GetString());
        Assert.False(unknown.IsSuccess);
        // The unknown registration gets a 404 from the portal, and the test expects an error
        // message that starts with "Registration not found".
        Assert.StartsWith("Registration not found", unknown.ErrorMessage);
    }
}
