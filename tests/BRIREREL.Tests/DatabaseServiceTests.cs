/*
 * Tests DatabaseService on a fresh LiteDB file for each test. The file is created at a unique
 * temporary path in the constructor and deleted in Dispose. Several stores belong to the signed-in
 * owner, whose email comes from the user-details JSON saved most recently. The tests switch
 * between two emails to show that one owner's rows are neither visible to nor changed by the
 * other.
 */
using BRIREREL.Models;
using BRIREREL.Models.Showroom;
using BRIREREL.Services;
using LiteDB;
using Xunit;

namespace BRIREREL.Tests;

public sealed class DatabaseServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own file and sees no rows
    /// from another test.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"brirerel-{Guid.NewGuid():N}.db");
    private readonly DatabaseService _db;

    public DatabaseServiceTests() => _db = new DatabaseService(_path);

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void Replacing_template_pairs_touches_only_the_signed_in_owner()
    {
        // The three calls below place the email in different spots: under "data", under "user",
        // and at the top level. The test relies on all three being read as the signed-in owner.
        _db.SaveUserDetails("{\"data\":{\"email\":\"other@example.com\"}}");
        _db.ReplaceAllRegistrationPlateTemplates(new List<RegistrationPlateTemplate> { new() { Name = "Theirs" } });

        _db.SaveUserDetails("{\"user\":{\"email\":\"me@example.com\"}}");
        _db.ReplaceAllRegistrationPlateTemplates(new List<RegistrationPlateTemplate> { new() { Name = "Old" } });
        // The second replacement removes "Old", so a replacement swaps this owner's whole set
        // rather than adding to it.
        _db.ReplaceAllRegistrationPlateTemplates(new List<RegistrationPlateTemplate> { new() { Name = "A" }, new() { Name = "B" } });

        var mine = _db.GetAllRegistrationPlateTemplates();
        Assert.Equal(new[] { "A", "B" }, mine.Select(t => t.Name).OrderBy(n => n));
        Assert.All(mine, t => Assert.Equal("me@example.com", t.OwnerEmail));
        // The count is 2, not 3, because "Theirs" belongs to the other owner and is left out.
        Assert.Equal(2, _db.CountRegistrationPlateTemplates());

        _db.SaveUserDetails("{\"email\":\"other@example.com\"}");
        // Signing back in as the first owner shows their single pair, untouched by the
        // replacements made while the other owner was signed in.
        Assert.Equal("Theirs", Assert.Single(_db.GetAllRegistrationPlateTemplates()).Name);
    }

    [Fact]
    public void Print_jobs_are_queued_oldest_first_until_marked_synced()
    {
        _db.InsertPrintJob("Front printer");
        _db.InsertPrintJob("Rear printer");
        var queued = _db.GetUnsyncedPrintJobs();
        // Unsynced jobs come back in the order they were inserted.
        Assert.Equal(new[] { "Front printer", "Rear printer" }, queued.Select(j => j.PrinterName));

        // Marks only the first job by its Id. The second job must stay queued.
        _db.MarkPrintJobsSynced(new List<ObjectId> { queued[0].Id });
        Assert.Equal("Rear printer", Assert.Single(_db.GetUnsyncedPrintJobs()).PrinterName);
        // On a fresh file the first increment returns 1, and marking jobs as synced does not
        // change this count.
        Assert.Equal(1, _db.IncrementPrintCount());
    }

    [Fact]
    public void A_saved_login_keeps_no_plain_password()
    {
        _db.SaveUserCredential("me@example.com", "plates123");
        var stored = _db.GetUserCredential();
        Assert.Equal("me@example.com", stored.Username);
        // The check proves only that the password text is not stored as is and that something is
        // stored. It says nothing about the stored form.
        Assert.DoesNotContain("plates123", stored.Password);
        Assert.NotEmpty(stored.Password);
    }

    [Fact]
    public void A_new_catalogue_keeps_custom_template_ids()
    {
        SignInAs("me@example.com");
        // The catalogue receives ids 1 to 4 before the custom template is saved.
        _db.ReplaceAllPlateTemplates(Enumerable.Range(1, 4).Select(i => new PlateTemplate { Id = i, Name = $"Size {i}" }).ToList());
        var custom = new PlateTemplate { Name = "Mine" };
        // The custom template's Id is read after the save, so its value is whatever the save
        // leaves on the object.
        _db.SaveCustomPlateTemplate(custom);

        // The new catalogue keeps only id 1, yet the custom template must survive with the same
        // Id.
        _db.ReplaceAllPlateTemplates(new List<PlateTemplate> { new() { Id = 1, Name = "Size 1" } });
        Assert.Equal(custom.Id, Assert.Single(_db.GetCustomPlateTemplates()).Id);
    }

    /// <summary>
    /// The doubled braces produce literal braces in the JSON. The email is inserted without
    /// escaping, so it must not contain quotes or backslashes.
    /// </summary>
    private void SignInAs(string email) => _db.SaveUserDetails($"{{\"email\":\"{email}\"}}");

    [Fact]
    public void Designs_are_saved_listed_newest_first_and_soft_deleted_for_their_owner_only()
    {
        SignInAs("other@example.com");
        _db.SaveShowroomDesign(new ShowroomDocument { Name = "Theirs", WidthMm = 100, HeightMm = 50 });
        // This owner's email is padded and mixed-case. Every later check for this owner runs under
        // this same value.
        SignInAs(" Me@Example.com ");
        var first = new ShowroomDocument { Name = "First", WidthMm = 520, HeightMm = 111 };
        _db.SaveShowroomDesign(first);
        Thread.Sleep(5); // the stamps are kept to the millisecond
        _db.SaveShowroomDesign(new ShowroomDocument { Name = "Second", WidthMm = 300, HeightMm = 200 });

        // The designs are listed newest first by their save stamp, so "Second" comes before
        // "First".
        Assert.Equal(new[] { "Second", "First" }, _db.GetShowroomDesigns().Select(d => d.Name));
        Assert.Equal(520, _db.LoadShowroomDesign(first.Guid)!.WidthMm);
        // Both of this owner's designs need syncing. The other owner's design is not counted.
        Assert.Equal(2, _db.CountShowroomDesignsNeedingSync());

        // Removes the design from the list and from loading, but keeps its row.
        _db.DeleteShowroomDesign(first.Guid);
        Assert.Equal("Second", Assert.Single(_db.GetShowroomDesigns()).Name);
        Assert.Null(_db.LoadShowroomDesign(first.Guid));
        // The row stays, flagged, so the next sync can tell the server.
        var deleted = _db.GetShowroomSyncRecords().Single(r => r.Guid == first.Guid);
        Assert.True(deleted.Deleted && deleted.NeedsSync);
        // The sync records hold this owner's two rows, one of them deleted. The other owner's
        // design is not among them.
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
        // The same document, with the same Guid, is saved twice, so the second save replaces the
        // first and a single draft remains.
        _db.SaveShowroomDraft(doc);
        Assert.Equal("Draft 2", Assert.Single(_db.GetShowroomDrafts()).Name);
        Assert.Equal("Draft 2", _db.LoadShowroomDraft(doc.Guid)!.Name);

        SignInAs("other@example.com");
        Assert.Empty(_db.GetShowroomDrafts());
        // Even with the right Guid, another owner cannot load the draft.
        Assert.Null(_db.LoadShowroomDraft(doc.Guid));

        SignInAs("me@example.com");
        _db.DeleteShowroomDraft(doc.Guid);
        Assert.Empty(_db.GetShowroomDrafts());
    }
}
