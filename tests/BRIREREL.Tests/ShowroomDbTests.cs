using BRIREREL.Models.Showroom;
using BRIREREL.Services;
using Xunit;

namespace BRIREREL.Tests;

public sealed class ShowroomDbTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"brirerel-showroom-{Guid.NewGuid():N}.db");
    private readonly DatabaseService _db;

    public ShowroomDbTests() => _db = new DatabaseService(_path);

    public void Dispose() => File.Delete(_path);

    private void SignInAs(string email) => _db.SaveUserDetails($"{{\"email\":\"{email}\"}}");

    [Fact]
    public void Designs_are_saved_listed_newest_first_and_soft_deleted_for_their_owner_only()
    {
        SignInAs("other@example.com");
        _db.SaveShowroomDesign(new ShowroomDocument { Name = "Theirs", WidthMm = 100, HeightMm = 50 });
        SignInAs(" Me@Example.com ");
        var first = new ShowroomDocument { Name = "First", WidthMm = 520, HeightMm = 111 };
        _db.SaveShowroomDesign(first);
        Thread.Sleep(5); // the stamps are kept to the millisecond
        _db.SaveShowroomDesign(new ShowroomDocument { Name = "Second", WidthMm = 300, HeightMm = 200 });

        Assert.Equal(new[] { "Second", "First" }, _db.GetShowroomDesigns().Select(d => d.Name));
        Assert.Equal(520, _db.LoadShowroomDesign(first.Guid)!.WidthMm);
        Assert.Equal(2, _db.CountShowroomDesignsNeedingSync());

        _db.DeleteShowroomDesign(first.Guid);
        Assert.Equal("Second", Assert.Single(_db.GetShowroomDesigns()).Name);
        Assert.Null(_db.LoadShowroomDesign(first.Guid));
        // The row stays, flagged, so the next sync can tell the server.
        var deleted = _db.GetShowroomSyncRecords().Single(r => r.Guid == first.Guid);
        Assert.True(deleted.Deleted && deleted.NeedsSync);
        Assert.Equal(2, _db.GetShowroomSyncRecords().Count);

        SignInAs("other@example.com");
        Assert.Equal("Theirs", Assert.Single(_db.GetShowroomDesigns()).Name);
    }

    [Fact]
    public void Drafts_are_kept_per_owner_and_replaced_by_guid()
    {
        SignInAs("me@example.com");
        var doc = new ShowroomDocument { Name = "Draft 1", WidthMm = 200, HeightMm = 100 };
        _db.SaveShowroomDraft(doc);
        doc.Name = "Draft 2";
        _db.SaveShowroomDraft(doc);
        Assert.Equal("Draft 2", Assert.Single(_db.GetShowroomDrafts()).Name);
        Assert.Equal("Draft 2", _db.LoadShowroomDraft(doc.Guid)!.Name);

        SignInAs("other@example.com");
        Assert.Empty(_db.GetShowroomDrafts());
        Assert.Null(_db.LoadShowroomDraft(doc.Guid));

        SignInAs("me@example.com");
        _db.DeleteShowroomDraft(doc.Guid);
        Assert.Empty(_db.GetShowroomDrafts());
    }
}
