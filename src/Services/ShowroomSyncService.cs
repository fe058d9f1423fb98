using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRIREREL.Models.Showroom;
using BRIREREL.Helpers;
using System.Text.Json;

namespace BRIREREL.Services;

/// <summary>
/// What one sync reports, shown plainly on the sign screen in place of a technical error.
/// </summary>
public sealed class ShowroomSyncResult
{
    public ShowroomSyncOutcome Outcome { get; set; }

    /// <summary>What to say when the outcome is not a normal success.</summary>
    public string? Message { get; set; }

    /// <summary>Sent up to the server.</summary>
    public int Pushed { get; set; }

    /// <summary>Received from the server.</summary>
    public int Pulled { get; set; }

    /// <summary>Removed here because it was deleted there.</summary>
    public int DeletedLocally { get; set; }

    /// <summary>Deleted there because it was deleted here.</summary>
    public int DeletedRemotely { get; set; }

    /// <summary>Edited in both places; the local edit was kept as an extra sign.</summary>
    public int ConflictCopies { get; set; }

    /// <summary>Pictures uploaded to the server so another PC can fetch them.</summary>
    public int PicturesUploaded { get; set; }

    /// <summary>Pictures this PC did not have and got from the server.</summary>
    public int PicturesDownloaded { get; set; }

    /// <summary>A friendly description for the footer, even for success.</summary>
    public string Describe()
    {
        // An outcome other than Synced shows only its message, never the counts.
        if (Outcome != ShowroomSyncOutcome.Synced)
            return Message ?? Outcome.ToString();

        var parts = new List<string>();
        if (Pushed > 0) parts.Add($"{Pushed} sent");
        if (Pulled > 0) parts.Add($"{Pulled} received");
        // Deletions in both directions are shown as one number, and pictures likewise.
        if (DeletedLocally + DeletedRemotely > 0) parts.Add($"{DeletedLocally + DeletedRemotely} deleted");
        if (ConflictCopies > 0) parts.Add($"{ConflictCopies} kept as a copy");
        if (PicturesUploaded + PicturesDownloaded > 0) parts.Add($"{PicturesUploaded + PicturesDownloaded} picture(s)");
        // For example, Pushed 2 and Pulled 1 give "Synced: 2 sent, 1 received".
        var text = parts.Count == 0 ? "Up to date" : "Synced: " + string.Join(", ", parts);
        // The problem count is added even to "Up to date". Three errors add " (3 problems)" and
        // one adds " (1 problem)".
        if (Errors.Count > 0) text += $" ({Errors.Count} problem{(Errors.Count == 1 ? "" : "s")})";

        return text;
    }

    /// <summary>Whole-design problems shown under the description.</summary>
    public List<string> Errors { get; } = new();

    /// <summary>Which local designs were replaced by a newer copy from the show room.</summary>
    public HashSet<string> PulledGuids { get; } = new();
}

/// <summary>
/// The sign sync, one pass: look at what the server has, look at what this PC has, and 
/// for each sign decide whether to send, receive, delete, or keep a copy when both were edited.
/// </summary>
public sealed class ShowroomSyncService
{
    private readonly DatabaseService _db;
    private readonly ShowroomImageStore _images;
    private readonly ShowroomApiClient _api;

    /// <summary>Pictures this run has already confirmed are on the server, so each is asked about once.</summary>
    private readonly HashSet<string> _confirmedThisRun = new();

    public ShowroomSyncService(DatabaseService db, ShowroomImageStore images, ShowroomApiClient api)
    {
        _db = db;
        _images = images;
        _api = api;
    }

    /// <summary>One pass. Safe to call often; does nothing of any consequence once both places agree.</summary>
    public async Task<ShowroomSyncResult> SyncAsync(CancellationToken ct = default)
    {
        var result = new ShowroomSyncResult();
        // Each pass asks again, so a picture the server has since lost is sent up once more.
        _confirmedThisRun.Clear();
        try
        {
            // The server may list a guid more than once, and only its latest entry is used.
            var remote = await _api.ListDesignsAsync(ct);
            var remoteByGuid = remote.GroupBy(d => d.Guid)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(d => d.UpdatedAtUtc).First());

            // The same rule applies to local records: one record per guid, the most recently
            // updated.
            var localByGuid = _db.GetShowroomSyncRecords().GroupBy(r => r.Guid)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.UpdatedAt).First());

            // The union of both sides' guids means signs found on only one side are visited too.
            foreach (var guid in localByGuid.Keys.Union(remoteByGuid.Keys).ToList())
            {
                // Cancelling stops between signs. OperationCanceledException is never absorbed, so
                // it reaches the caller.
                ct.ThrowIfCancellationRequested();
                localByGuid.TryGetValue(guid, out var local);
                remoteByGuid.TryGetValue(guid, out var serverSummary);

                try
                {
                    await SyncOneAsync(local, serverSummary, result, ct);
                }
                catch (Exception ex) when (IsItemProblem(ex))
                {
                    // One sign that cannot be synced never stops the others.
                    result.Errors.Add((local?.Name ?? serverSummary?.Name ?? guid) + ": " + Describe(ex));
                }
            }

            // This runs after every sign, so pictures named by designs pulled in this pass are
            // fetched in the same pass.
            await RepairMissingPicturesAsync(result, ct);
        }
        catch (ShowroomApiException ex)
        {
            // Connection, login and server-support errors end the whole pass here, because
            // IsItemProblem does not absorb them.
            result.Outcome = ex.Kind switch
            {
                ShowroomApiErrorKind.Offline => ShowroomSyncOutcome.Offline,
                ShowroomApiErrorKind.Unauthorized => ShowroomSyncOutcome.NeedsLogin,
                ShowroomApiErrorKind.Unsupported => ShowroomSyncOutcome.Unsupported,
                ShowroomApiErrorKind.Disabled => ShowroomSyncOutcome.Disabled,
                _ => ShowroomSyncOutcome.Failed,
            };
            result.Message = result.Outcome switch
            {
                ShowroomSyncOutcome.Offline => "Offline: changes will sync when the server can be reached",
                ShowroomSyncOutcome.NeedsLogin => "Sign in again to sync",
                ShowroomSyncOutcome.Unsupported => "Sync is not available on the server yet",
                ShowroomSyncOutcome.Disabled => "Sign sync is switched off",
                _ => "Sync failed: " + ex.Message,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Outcome = ShowroomSyncOutcome.Failed;
            result.Message = "Sync failed: " + ex.Message;
        }

        return result;
    }

    /// <summary>Only problems that belong to one sign are absorbed; a stopped connection ends the pass instead.</summary>
    private static bool IsItemProblem(Exception ex) => ex switch
    {
        OperationCanceledException => false,
        ShowroomApiException api => IsPerItem(api.Kind),
        _ => true,
    };

    /// <summary>
    /// Messages from the API and the picture store are already plain English and are used as they
    /// are. Anything else is wrapped.
    /// </summary>
    private static string Describe(Exception ex) => ex is ShowroomApiException or ShowroomImageException
        ? ex.Message : "could not be synced (" + ex.Message + ")";

    /// <summary>
    /// Every kind other than these four counts as a problem with one sign, including Conflict and
    /// UploadRejected when they escape.
    /// </summary>
    private static bool IsPerItem(ShowroomApiErrorKind kind) =>
        kind is not (ShowroomApiErrorKind.Offline or ShowroomApiErrorKind.Unauthorized
            or ShowroomApiErrorKind.Unsupported or ShowroomApiErrorKind.Disabled);

    /// <summary>
    /// This decides one guid. As used here, cmp &gt; 0 means this PC's copy is newer, cmp &lt; 0
    /// means the server's is, and 0 means the stamps are equal.
    /// </summary>
    private async Task SyncOneAsync(ShowroomDesignRecord? local, RemoteDesignSummary? remote,
        ShowroomSyncResult result, CancellationToken ct)
    {
        // Only on the server.
        if (local == null && remote != null)
        {
            if (!remote.Deleted)
                await PullAsync(remote, null, result, ct);
            // A sign that is deleted on the server and unknown here needs nothing.
            return;
        }

        // Only here.
        if (local != null && remote == null)
        {
            if (local.Deleted)
                _db.RemoveShowroomDesign(local.Guid);   // deleted here and gone there already
            else
                await PushAsync(local, result, ct);
            return;
        }

        if (local == null || remote == null) return;

        var cmp = ShowroomTime.Compare(local.UpdatedAt, remote.UpdatedAtUtc);

        // Both sides deleted: finish cleaning up locally.
        if (local.Deleted)
        {
            // With cmp >= 0 the deletion here is at least as new as the server's copy, so it is
            // sent up.
            if (remote.Deleted) _db.RemoveShowroomDesign(local.Guid);
            else if (cmp >= 0) await DeleteOnServerAsync(local, remote, result, ct);
            // Deleted here, but someone elsewhere edited it later and did not delete it: fetch it again.
            else await PullAsync(remote, local, result, ct);
            return;
        }

        // Deleted there.
        if (remote.Deleted)
        {
            // A tie goes to the deletion, and the local sign is removed.
            if (cmp > 0) await PushAsync(local, result, ct);            // brought back by an edit here
            else { _db.RemoveShowroomDesign(local.Guid); result.DeletedLocally++; }
            return;
        }

        // Unchanged on both sides, but the server's own clock stamp was not recorded yet.
        if (cmp == 0)
        {
            // Marking the record synced at the server's stamp stops a sign already equal to the
            // server's from being sent again.
            if (local.NeedsSync)
                _db.MarkShowroomDesignSynced(local.Guid, remote.UpdatedAtUtc, local.UpdatedAt);
            return;
        }

        if (cmp > 0)
            await PushAsync(local, result, ct);
        else
        {
            // Changed locally and not sent yet, and someone else's version has since arrived: keep ours too.
            if (local.NeedsSync)
                await KeepLocalCopyAsync(local, result, ct);
            // The local stamp is passed as the expected value, so an edit made here while the pass
            // runs is not overwritten.
            await PullAsync(remote, local, result, ct);
        }
    }

    private async Task DeleteOnServerAsync(ShowroomDesignRecord local, RemoteDesignSummary remote,
        ShowroomSyncResult result, CancellationToken ct)
    {
        try
        {
            // The local stamp goes with the delete, so the server can answer Conflict when its
            // copy is newer.
            await _api.DeleteDesignAsync(local.Guid, ShowroomTime.AsUtc(local.UpdatedAt), ct);
        }
        catch (ShowroomApiException ex) when (ex.Kind == ShowroomApiErrorKind.Conflict)
        {
            // Edited after this PC last looked: the edit wins and comes back down.
            await PullAsync(remote, local, result, ct);
            return;
        }
        // The local record is removed only after the server has accepted the delete.
        _db.RemoveShowroomDesign(local.Guid);
        result.DeletedRemotely++;
    }

    private async Task PushAsync(ShowroomDesignRecord local, ShowroomSyncResult result, CancellationToken ct)
    {
        var doc = ParseOrNull(local.Json);
        if (doc == null)
        {
            result.Errors.Add(local.Name + ": the saved design could not be read.");
            return;
        }
        // The record's guid wins over whatever guid the stored JSON holds.
        doc.Guid = local.Guid;

        var hashes = ImageHashes(doc);

        // Every picture the sign uses goes up before the sign itself.
        foreach (var hash in hashes)
            await EnsureUploadedAsync(hash, result, ct);

        PutDesignResult put;
        try
        {
            // The hash list is sent with the design, and the server names back any pictures it
            // still lacks.
            put = await _api.PutDesignAsync(doc, ShowroomTime.AsUtc(local.UpdatedAt), hashes, ct);
        }
        catch (ShowroomApiException ex) when (ex.Kind == ShowroomApiErrorKind.Conflict)
        {
            // Someone else changed it since this PC last pulled. Keep this copy, take theirs.
            await KeepLocalCopyAsync(local, result, ct);
            // When the server returns its version, that version is saved here. Otherwise the local
            // record is removed, and the copy alone keeps this PC's edit.
            if (ex.ServerVersion is { DataJson: not null } theirs)
                SavePulled(theirs, local.UpdatedAt, result);
            else
                _db.RemoveShowroomDesign(local.Guid);
            return;
        }

        // This is stored with the server's stamp, so the next pass finds both sides equal.
        _db.MarkShowroomDesignSynced(local.Guid, put.Summary.UpdatedAtUtc, local.UpdatedAt);
        result.Pushed++;

        if (put.MissingImages.Count > 0)
            result.Errors.Add(local.Name + $": {put.MissingImages.Count} picture(s) are not on the server and not on this PC either.");
    }

    private async Task PullAsync(RemoteDesignSummary remote, ShowroomDesignRecord? local,
        ShowroomSyncResult result, CancellationToken ct)
    {
        var full = await _api.GetDesignAsync(remote.Guid, ct);
        // local?.UpdatedAt is null for a sign that is new to this PC.
        SavePulled(full, local?.UpdatedAt, result);
    }

    private void SavePulled(RemoteDesign design, DateTime? expectedLocalUpdatedAt, ShowroomSyncResult result)
    {
        var doc = design.DataJson == null ? null : ParseOrNull(design.DataJson);
        if (doc == null)
        {
            result.Errors.Add(design.Summary.Name + ": the design on the server could not be read.");
            return;
        }
        doc.Guid = design.Summary.Guid;

        if (!_db.SaveShowroomDesignFromServer(doc, design.Summary.UpdatedAtUtc, expectedLocalUpdatedAt))
            return;     // edited here while this pass was running; picked up again next time

        result.Pulled++;
        result.PulledGuids.Add(doc.Guid);
    }

    /// <summary>
    /// Saves this PC's copy as a separate extra sign, so an edit made here is never lost when 
    /// another one won, marks the original as synced, and sends the copy up straight away.
    /// </summary>
    private async Task KeepLocalCopyAsync(ShowroomDesignRecord local, ShowroomSyncResult result, CancellationToken ct)
    {
        var copy = ParseOrNull(local.Json);
        if (copy == null) return;

        // The name is cut to 200 characters before the suffix. A 250-character name becomes 200 +
        // 20 = 220 characters.
        var name = copy.Name.Length > 200 ? copy.Name[..200] : copy.Name;
        // A new guid makes the copy a separate sign on both sides.
        copy.Guid = Guid.NewGuid().ToString();
        copy.Name = name + " (copy from this PC)";

        _db.SaveShowroomDesign(copy);       // new record flagged NeedsSync
        result.ConflictCopies++;

        // The original stops counting as unsent, so only the copy carries this PC's edit forward.
        _db.MarkShowroomDesignSynced(local.Guid, local.UpdatedAt, local.UpdatedAt);

        // Send it straight away rather than leaving it for later.
        var copyRecord = _db.GetShowroomSyncRecords().FirstOrDefault(r => r.Guid == copy.Guid);
        // The copy is found by reading the records back. If it is not there, it waits for a later
        // pass.
        if (copyRecord == null) return;
        // A failure sending the copy is only noted, and the caller goes on to take the other
        // version.
        try { await PushAsync(copyRecord, result, ct); }
        catch (Exception ex) when (IsItemProblem(ex)) { result.Errors.Add(copy.Name + ": " + Describe(ex)); }
    }

    /// <summary>
    /// Makes sure one picture is on the server, uploading it when the server does not have it yet.
    /// </summary>
    private async Task EnsureUploadedAsync(string hash, ShowroomSyncResult result, CancellationToken ct)
    {
        // A hash is added only after the server has it, so later signs in this pass skip it.
        if (_confirmedThisRun.Contains(hash)) return;

        var path = _images.GetPath(hash);
        if (path == null)
            return;     // this PC does not have this image either; nothing to give the server

        var size = new FileInfo(path).Length;
        // Anything not ending in .png is sent as image/jpeg.
        var mime = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? "image/png" : "image/jpeg";

        // An upload the server rejected on confirmation is tried once more before giving up.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Presign is asked again on the retry, so the second attempt gets a fresh upload
            // target.
            var presign = await _api.PresignImageAsync(hash, size, mime, ct);
            // Exists means the server already has this picture, so it is marked confirmed without
            // an upload.
            if (!presign.Exists)
            {
                await _api.UploadPictureAsync(presign, path, ct);
                try
                {
                    await _api.ConfirmImageAsync(hash, ct);
                }
                catch (ShowroomApiException ex) when (ex.Kind == ShowroomApiErrorKind.UploadRejected && attempt == 0)
                {
                    // Only the first rejection is retried. A second one is thrown to the sign that
                    // needed the picture.
                    continue;
                }
                result.PicturesUploaded++;
            }
            _confirmedThisRun.Add(hash);
            return;
        }
    }

    /// <summary>
    /// Gets any picture a sign on this PC names but that is not in the local store.
    /// </summary>
    private async Task RepairMissingPicturesAsync(ShowroomSyncResult result, CancellationToken ct)
    {
        // A set, so a picture used by many signs is asked for only once.
        var wanted = new HashSet<string>();
        // Deleted signs are skipped, and their pictures are not fetched.
        foreach (var r in _db.GetShowroomSyncRecords().Where(r => !r.Deleted))
        {
            var doc = ParseOrNull(r.Json);
            if (doc == null) continue;
            foreach (var h in ImageHashes(doc))
                if (_images.GetPath(h) == null) wanted.Add(h);
        }
        if (wanted.Count == 0) return;

        // Each request holds at most 100 hashes. For example, 250 missing pictures make requests
        // of 100, 100 and 50.
        foreach (var batch in wanted.Chunk(100))
        {
            DownloadUrls urls;
            try { urls = await _api.GetDownloadUrlsAsync(batch, ct); }
            catch (Exception ex) when (IsItemProblem(ex))
            {
                result.Errors.Add("Pictures could not be fetched this time: " + Describe(ex));
                // A failed batch is noted, and the next batch is still tried.
                continue;
            }

            foreach (var (hash, url) in urls.Urls)
            {
                // Only hashes this batch asked for, and that came back with a URL, are downloaded.
                if (!batch.Contains(hash) || string.IsNullOrEmpty(url)) continue;
                try
                {
                    var bytes = await _api.DownloadPictureAsync(url ?? "", ct);
                    // ImportDownloaded throws when the bytes do not match the hash, and that
                    // counts against this one picture only.
                    _images.ImportDownloaded(hash, bytes);
                    result.PicturesDownloaded++;
                }
                catch (Exception ex) when (IsItemProblem(ex))
                {
                    result.Errors.Add("A picture could not be downloaded: " + Describe(ex));
                }
            }
        }
    }

    /// <summary>The content of a saved sign, which should always be readable; null when it somehow is not.</summary>
    private static ShowroomDocument? ParseOrNull(string json)
    {
        // Only JSON errors become null. Any other exception from FromJson reaches the caller.
        try { return ShowroomDocument.FromJson(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The pictures a design uses, lower-cased so they compare with the server's file names.</summary>
    private static List<string> ImageHashes(ShowroomDocument doc) =>
        doc.Elements.OfType<ImageElement>()
            .Select(e => e.ImageHash)
            .Where(h => h.Length == 64)
            .Select(h => h.ToLowerInvariant())
            .Distinct()
            .ToList();
}
