using BRIREREL.Models.Showroom;
using BRIREREL.Services;
using Xunit;

namespace BRIREREL.Tests;

/// <summary>ShowroomApiClient against the stand-in portal.</summary>
[Collection(PortalCollection.Name)]
public sealed class ShowroomApiClientTests : IDisposable
{
    /// <summary>
    /// A fixed UTC instant lets the timestamps sent and returned be compared exactly.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"brirerel-showroom-{Guid.NewGuid():N}.db");
    private readonly ShowroomApiClient _client;

    public ShowroomApiClientTests(PortalFixture portal)
    {
        var db = new DatabaseService(_dbPath);
        db.SaveAccessToken(portal.Token);
        _client = new ShowroomApiClient(db, portal.BaseUrl);
    }

    public void Dispose()
    {
        _client.Dispose();
        File.Delete(_dbPath);
    }

    [Fact]
    public async Task A_design_is_put_listed_got_and_deleted()
    {
        var doc = new ShowroomDocument { Name = "Sale sign", WidthMm = 520, HeightMm = 111 };

        var put = await _client.PutDesignAsync(doc, T0, []);
        Assert.Equal((doc.Guid, "Sale sign", T0, false),
            (put.Summary.Guid, put.Summary.Name, put.Summary.UpdatedAtUtc, put.Summary.Deleted));
        Assert.Contains(await _client.ListDesignsAsync(), d => d.Guid == doc.Guid && !d.Deleted);
        Assert.Equal("Sale sign", ShowroomDocument.FromJson((await _client.GetDesignAsync(doc.Guid)).DataJson).Name);

        // Deleting marks the design rather than removing it: the listing still holds the GUID, now
        // with Deleted set.
        Assert.True((await _client.DeleteDesignAsync(doc.Guid, T0.AddMinutes(1))).Deleted);
        Assert.Contains(await _client.ListDesignsAsync(), d => d.Guid == doc.Guid && d.Deleted);
        // Getting a GUID that was never put fails with the NotFound kind.
        var missing = await Assert.ThrowsAsync<ShowroomApiException>(() => _client.GetDesignAsync(Guid.NewGuid().ToString()));
        Assert.Equal(ShowroomApiErrorKind.NotFound, missing.Kind);
    }

    [Fact]
    public async Task A_stale_put_is_a_conflict_carrying_the_server_copy()
    {
        var doc = new ShowroomDocument { Name = "Newer", WidthMm = 300, HeightMm = 200 };
        await _client.PutDesignAsync(doc, T0.AddHours(1), []);
        doc.Name = "Older";

        // This put carries T0, an hour older than the stored copy, so it is refused; the
        // exception's ServerVersion holds the stored stamp and name.
        var conflict = await Assert.ThrowsAsync<ShowroomApiException>(() => _client.PutDesignAsync(doc, T0, []));

        Assert.Equal(ShowroomApiErrorKind.Conflict, conflict.Kind);
        Assert.Equal(T0.AddHours(1), conflict.ServerVersion.Summary.UpdatedAtUtc);
        Assert.Equal("Newer", ShowroomDocument.FromJson(conflict.ServerVersion.DataJson).Name);
    }
}
