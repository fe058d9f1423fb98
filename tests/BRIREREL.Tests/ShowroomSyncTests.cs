using System.Security.Cryptography;
using BRIREREL.Models.Showroom;
using BRIREREL.Services;
using Xunit;

namespace BRIREREL.Tests;

/// <summary>
/// One sync pass against the stand-in portal, with two "PCs" (each its own database and picture
/// folder) signed in to the same account. The account is shared by every test, so each checks
/// only its own designs.
/// </summary>
[Collection(PortalCollection.Name)]
public sealed class ShowroomSyncTests(PortalFixture portal) : IDisposable
{
    private readonly List<string> _temp = new();

    public void Dispose()
    {
        foreach (var path in _temp)
            if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
    }

    private sealed record Pc(DatabaseService Db, string Pictures, ShowroomApiClient Api)
    {
        /// <summary>
        /// A new service and image store are built for each call, so every pass starts from what
        /// the database and the folder hold rather than from an earlier pass.
        /// </summary>
        public Task<ShowroomSyncResult> SyncAsync() => new ShowroomSyncService(Db, new ShowroomImageStore(Pictures), Api).SyncAsync();
    }

    private Pc NewPc(bool signedIn = true)
    {
        // The picture folder is named after its database, and both paths are registered for
        // cleanup together.
        string db = Path.Combine(Path.GetTempPath(), $"brirerel-sync-{Guid.NewGuid():N}.db"), pictures = db + ".pictures";
        _temp.AddRange([db, pictures]);
        var service = new DatabaseService(db);
        service.SaveUserDetails(portal.UserJson);
        // With signedIn false the PC has user details but no token.
        if (signedIn) service.SaveAccessToken(portal.Token);
        return new Pc(service, pictures, new ShowroomApiClient(service, portal.BaseUrl));
    }

    private static ShowroomDocument Design(string name) => new() { Name = name, WidthMm = 300, HeightMm = 200 };

    private static async Task<RemoteDesignSummary?> OnServer(Pc pc, string guid) =>
        (await pc.Api.ListDesignsAsync()).SingleOrDefault(d => d.Guid == guid);

    [Fact]
    public async Task A_new_design_is_pushed_with_its_picture_and_pulled_on_another_PC()
    {
        Pc here = NewPc(), there = NewPc();
        // Random bytes behind a PNG signature, so the picture is new to the shared portal.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.Concat(RandomNumberGenerator.GetBytes(32)).ToArray();
        // The file name is the lowercase hex of the picture's SHA-256, and the element refers to
        // the picture by the same string.
        var hash = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
        Directory.CreateDirectory(here.Pictures);
        File.WriteAllBytes(Path.Combine(here.Pictures, hash + ".png"), png);
        var doc = Design("Pushed");
        doc.Elements.Add(new ImageElement { ImageHash = hash, Width = 50, Height = 50 });
        here.Db.SaveShowroomDesign(doc);

        var pushed = await here.SyncAsync();
        Assert.Equal(ShowroomSyncOutcome.Synced, pushed.Outcome);
        // Describe() is the failure message, so a mismatch shows the pass's counts.
        Assert.True(pushed.Pushed >= 1 && pushed.PicturesUploaded == 1, pushed.Describe());
        Assert.Equal("Pushed", (await OnServer(here, doc.Guid))!.Name);
        // After the push, nothing on this PC is still waiting to sync.
        Assert.Equal(0, here.Db.CountShowroomDesignsNeedingSync());

        var pulled = await there.SyncAsync();
        Assert.Contains(doc.Guid, pulled.PulledGuids);
        Assert.Equal(hash, Assert.IsType<ImageElement>(Assert.Single(there.Db.LoadShowroomDesign(doc.Guid)!.Elements)).ImageHash);
        // The second PC has the same bytes under the same hash name, so the picture travelled with
        // the design.
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(there.Pictures, hash + ".png")));
    }

    [Fact]
    public async Task A_local_delete_reaches_the_server_and_the_other_PC()
    {
        Pc here = NewPc(), there = NewPc();
        var doc = Design("Deleted");
        here.Db.SaveShowroomDesign(doc);
        await here.SyncAsync();
        await there.SyncAsync();
        Assert.NotNull(there.Db.LoadShowroomDesign(doc.Guid));

        here.Db.DeleteShowroomDesign(doc.Guid);
        var result = await here.SyncAsync();
        Assert.True(result.DeletedRemotely >= 1, result.Describe());
        Assert.True((await OnServer(here, doc.Guid))!.Deleted);
        // Once the delete has reached the server, this PC keeps no sync record for the GUID.
        Assert.DoesNotContain(here.Db.GetShowroomSyncRecords(), r => r.Guid == doc.Guid);

        await there.SyncAsync();
        // The other PC drops its record on its next pass.
        Assert.DoesNotContain(there.Db.GetShowroomSyncRecords(), r => r.Guid == doc.Guid);
    }

    [Fact]
    public async Task An_edit_on_both_sides_keeps_this_PCs_edit_as_a_copy()
    {
        Pc here = NewPc(), there = NewPc();
        var doc = Design("Shared");
        here.Db.SaveShowroomDesign(doc);
        await here.SyncAsync();
        await there.SyncAsync();

        var mine = there.Db.LoadShowroomDesign(doc.Guid)!;
        mine.Name = "Edited there";
        there.Db.SaveShowroomDesign(mine);
        // The pause makes this save later than the other PC's edit, so the server copy pushed next
        // is the newer one.
        await Task.Delay(20);
        doc.Name = "Edited here";
        here.Db.SaveShowroomDesign(doc);
        await here.SyncAsync();

        // The other PC's unsynced edit loses to the newer server copy: the server version keeps
        // the GUID, and the local edit is saved as a separate design with the suffix checked
        // below.
        var result = await there.SyncAsync();
        Assert.Equal(1, result.ConflictCopies);
        var names = there.Db.GetShowroomDesigns().Select(d => d.Name).ToList();
        Assert.Contains("Edited there (copy from this PC)", names);
        Assert.Equal("Edited here", there.Db.LoadShowroomDesign(doc.Guid)!.Name);
    }

    [Fact]
    public async Task Without_a_token_the_pass_asks_to_sign_in()
    {
        var pc = NewPc(signedIn: false);
        pc.Db.SaveShowroomDesign(Design("Waiting"));

        var result = await pc.SyncAsync();

        Assert.Equal(ShowroomSyncOutcome.NeedsLogin, result.Outcome);
        Assert.Equal("Sign in again to sync", result.Describe());
        // The design is still counted as needing sync, so nothing was marked as done without a
        // token.
        Assert.Equal(1, pc.Db.CountShowroomDesignsNeedingSync());
    }
}
