using BRIREREL.Models;
using BRIREREL.Services;
using LiteDB;
using Xunit;

namespace BRIREREL.Tests;

public sealed class DatabaseServiceTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"brirerel-{Guid.NewGuid():N}.db");
    private readonly DatabaseService _db;

    public DatabaseServiceTests() => _db = new DatabaseService(_path);

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void App_settings_and_the_access_token_are_kept_by_label()
    {
        _db.SaveAccessToken("tok-1");
        _db.SetAppSetting("mirrored", "true");
        _db.SetAppSetting("mirrored", "false");

        Assert.Equal("tok-1", _db.GetAppSetting("access_token"));
        Assert.Equal("false", _db.GetAppSetting("mirrored"));
        _db.DeleteAppSetting("access_token");
        Assert.Null(_db.GetAppSetting("access_token"));
    }

    [Fact]
    public void Replacing_template_pairs_touches_only_the_signed_in_owner()
    {
        _db.SaveUserDetails("{\"data\":{\"email\":\"other@example.com\"}}");
        _db.ReplaceAllRegistrationPlateTemplates(new List<RegistrationPlateTemplate> { new() { Name = "Theirs" } });

        _db.SaveUserDetails("{\"user\":{\"email\":\"me@example.com\"}}");
        _db.ReplaceAllRegistrationPlateTemplates(new List<RegistrationPlateTemplate> { new() { Name = "Old" } });
        _db.ReplaceAllRegistrationPlateTemplates(new List<RegistrationPlateTemplate> { new() { Name = "A" }, new() { Name = "B" } });

        var mine = _db.GetAllRegistrationPlateTemplates();
        Assert.Equal(new[] { "A", "B" }, mine.Select(t => t.Name).OrderBy(n => n));
        Assert.All(mine, t => Assert.Equal("me@example.com", t.OwnerEmail));
        Assert.Equal(2, _db.CountRegistrationPlateTemplates());

        _db.SaveUserDetails("{\"email\":\"other@example.com\"}");
        Assert.Equal("Theirs", Assert.Single(_db.GetAllRegistrationPlateTemplates()).Name);
    }

    [Fact]
    public void Print_jobs_are_queued_oldest_first_until_marked_synced()
    {
        _db.InsertPrintJob("Front printer");
        _db.InsertPrintJob("Rear printer");
        var queued = _db.GetUnsyncedPrintJobs();
        Assert.Equal(new[] { "Front printer", "Rear printer" }, queued.Select(j => j.PrinterName));

        _db.MarkPrintJobsSynced(new List<ObjectId> { queued[0].Id });
        Assert.Equal("Rear printer", Assert.Single(_db.GetUnsyncedPrintJobs()).PrinterName);
        Assert.Equal(1, _db.IncrementPrintCount());
    }

    [Fact]
    public void Logs_are_written_with_level_and_source()
    {
        _db.WriteLog("Printer offline", "Error", "Print", "details");

        using var lite = new LiteDatabase(_path);
        var entry = Assert.Single(lite.GetCollection<LogEntry>("logs").FindAll());
        Assert.Equal(("Printer offline", "Error", "Print"), (entry.Message, entry.Level, entry.Source));
    }
}
