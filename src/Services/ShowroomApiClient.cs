using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Services;

/// <summary>
/// Talks to the showroom API: design sync, picture upload with remote
/// deduplication, and the signed downloads.
///
/// Stateless apart from the token: every request reads the access token from
/// the database fresh, so a sign-in made elsewhere in the app is picked up
/// immediately.
///
/// Server and network failures surface as <see cref="ShowroomApiException"/>
/// (with a plain-English Message, see <see cref="MapError"/>); picture
/// problems as <see cref="Helpers.ShowroomImageException"/>.
/// Cancellation propagates as-is for the caller's handler to distinguish.
/// </summary>
public sealed class ShowroomApiClient : IDisposable
{
    // UTC timestamps on the wire, e.g. 2026-10-29T11:20:00.0000000Z (see ToWire).
    private const string WireTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    private readonly DatabaseService _db;
    private readonly string _apiUrl;
    private readonly HttpClient _api;
    private readonly HttpClient _storage;

    /// <summary>
    /// The largest amount a picture download may stream; a bigger answer is
    /// refused.
    /// </summary>
    public const long MaxDownloadBytes = 40L * 1024 * 1024;

    public ShowroomApiClient()
        : this(new DatabaseService(), App.Configuration["ApiSettings:BaseUrl"] ?? "https://portal.showroom.example", null)
    {
    }

    // For tests: a chosen DatabaseService and message handler for both clients.
    public ShowroomApiClient(DatabaseService db, string apiUrl, HttpMessageHandler? handler = null)
    {
        _db = db;
        // Paths all start with "/", so a trailing slash here would double it.
        _apiUrl = apiUrl.TrimEnd('/');

        // disposeHandler: false lets both clients share one supplied handler; disposing this
        // client leaves that handler to its owner.
        _api = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // A timeout surfaces as TaskCanceledException and is reported as Offline.
        _api.Timeout = TimeSpan.FromSeconds(30);
        _api.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // No Authorization header is ever set on this client, so the bearer token goes only to the
        // API, never to the upload or download URLs.
        _storage = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // Five minutes rather than the API's thirty seconds, to allow for large picture transfers.
        _storage.Timeout = TimeSpan.FromMinutes(5);
    }

    public void Dispose()
    {
        // A handler supplied to the constructor is not disposed here.
        _api.Dispose();
        _storage.Dispose();
    }

    /// <summary>
    /// This account's designs, without their document data. Unreadable
    /// entries are skipped; where a Guid appears more than once, the most
    /// recently updated entry is kept.
    /// </summary>
    public async Task<List<RemoteDesignSummary>> ListDesignsAsync(
        CancellationToken ct = default)
    {
        string body = await SendAsync(HttpMethod.Get, "/api/showroom/designs", null, ct);
        return Read(body, root =>
        {
            var designs = new List<RemoteDesignSummary>();
            foreach (JsonElement entry in root.GetProperty("designs").EnumerateArray())
            {
                // One malformed entry is skipped, but a missing or non-array "designs" still fails
                // the whole call as BadResponse via Read.
                try { designs.Add(ParseSummary(entry)); }
                catch (Exception x) when (IsReadError(x)) { }
            }

            // Grouping happens before the empty-Guid filter, so all entries with a null or empty
            // guid fall into one group and are then dropped together.
            return designs
                .GroupBy(d => d.Guid)
                .Select(g => g.OrderByDescending(d => d.UpdatedAtUtc).First())
                .Where(d => d.Guid.Length > 0)
                .ToList();
        });
    }

    /// <summary>
    /// One design, with its document data.
    /// </summary>
    public async Task<RemoteDesign> GetDesignAsync(string guid, CancellationToken ct = default)
    {
        string body = await SendAsync(HttpMethod.Get, $"/api/showroom/designs/{guid}", null, ct);
        return Read(body, root => ParseDesign(root.GetProperty("design")));
    }

    /// <summary>
    /// Creates or replaces the design with <paramref name="doc"/>'s Guid.
    /// The document is embedded verbatim as the "data" object; the name is
    /// shortened the way the server stores it (<see cref="ServerName"/>).
    /// </summary>
    /// <exception cref="ShowroomApiException">
    /// <see cref="ShowroomApiErrorKind.Conflict"/> if the server holds a
    /// different version -- its ServerVersion carries the server's copy when
    /// one was sent.
    /// </exception>
    public async Task<PutDesignResult> PutDesignAsync(
        ShowroomDocument doc,
        DateTime updatedAtUtc,
        IEnumerable<string> imageHashes,
        CancellationToken ct = default)
    {
        using var body = new MemoryStream();
        // The writer must be disposed, which flushes it, before body.ToArray() below; reading the
        // stream while the writer is open could miss buffered output.
        using (var json = new Utf8JsonWriter(body))
        {
            json.WriteStartObject();
            json.WriteString("name", ServerName(doc.Name));
            json.WriteNumber("width_mm", doc.WidthMm);
            json.WriteNumber("height_mm", doc.HeightMm);
            json.WriteNumber("schema_version", doc.SchemaVersion);
            // The caller's timestamp is sent, not the current time.
            json.WriteString("updated_at", ToWire(updatedAtUtc));

            json.WriteStartArray("image_hashes");
            foreach (string hash in imageHashes)
                json.WriteStringValue(hash);
            json.WriteEndArray();

            // The endpoint wants the document as an object, not as an
            // escaped string, so its JSON is written in raw.
            json.WritePropertyName("data");
            // doc.ToJson() must return exactly one complete JSON value, since it is spliced into
            // the body unescaped.
            json.WriteRawValue(doc.ToJson());

            json.WriteEndObject();
        }

        string response = await SendAsync(HttpMethod.Put,
            $"/api/showroom/designs/{doc.Guid}",
            Encoding.UTF8.GetString(body.ToArray()), ct);

        return Read(response, root =>
        {
            // The pictures the design references that the server does not
            // hold yet; empty when there are none.
            List<string> missing = root.TryGetProperty("missing_images", out var list)
                ? list.EnumerateArray()
                      .Select(e => e.GetString() ?? "")
                      .Where(h => h.Length > 0)
                      .ToList()
                : [];

            return new PutDesignResult(ParseSummary(root.GetProperty("design")), missing);
        });
    }

    /// <summary>
    /// The name the server stores: "Untitled design" when the name is blank,
    /// otherwise cut to 255 characters.
    /// </summary>
    public static string ServerName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Untitled design";
        // The limit counts UTF-16 chars: a 300-char name keeps its first 255.
        return name.Length <= 255 ? name : name[..255];
    }

    /// <summary>
    /// Deletes a design, sending <paramref name="deletedAtUtc"/> as its
    /// updated_at; returns the server's summary of the deleted design.
    /// </summary>
    public async Task<RemoteDesignSummary> DeleteDesignAsync(
        string guid, DateTime deletedAtUtc, CancellationToken ct = default)
    {
        // DELETE carries a body so the deletion is timestamped like any other change.
        string body = JsonSerializer.Serialize(new
        {
            updated_at = ToWire(deletedAtUtc),
        });

        string response = await SendAsync(HttpMethod.Delete,
            $"/api/showroom/designs/{guid}", body, ct);
        return Read(response, root => ParseSummary(root.GetProperty("design")));
    }

    /// <summary>
    /// Asks where a picture's bytes should be sent. An <c>exists</c> answer
    /// means the server already holds those bytes and no upload is needed;
    /// an upload answer may come with headers the PUT must echo -- see
    /// <see cref="UploadPictureAsync"/>.
    /// </summary>
    public async Task<PresignResult> PresignImageAsync(
        string sha256, long sizeBytes, string mime, CancellationToken ct = default)
    {
        string body = JsonSerializer.Serialize(new
        {
            sha256 = sha256,
            size_bytes = sizeBytes,
            mime = mime,
        });

        string response = await SendAsync(HttpMethod.Post,
            "/api/showroom/images/presign", body, ct);

        return Read(response, root =>
        {
            // "exists" is required; without it the answer is BadResponse. An exists answer has no
            // upload URL and no headers.
            if (root.GetProperty("exists").GetBoolean())
                return new PresignResult(true, null, new Dictionary<string, string>());

            var headers = new Dictionary<string, string>();
            if (root.TryGetProperty("headers", out var hdrs) && hdrs.ValueKind == JsonValueKind.Object)
                foreach (var prop in hdrs.EnumerateObject())
                    headers[prop.Name] = prop.Value.GetString() ?? "";

            return new PresignResult(false,
                root.GetProperty("upload_url").GetString(), headers);
        });
    }

    /// <summary>
    /// Sends the picture's bytes to where <see cref="PresignImageAsync"/>
    /// said to. <paramref name="filePath"/> is read here rather than at
    /// presign time, so a file deleted in between fails now.
    /// </summary>
    /// <exception cref="ShowroomApiException">
    /// <see cref="ShowroomApiErrorKind.Offline"/> if storage cannot be
    /// reached; <see cref="ShowroomApiErrorKind.StorageUnavailable"/> if it
    /// refuses the bytes.
    /// </exception>
    /// <exception cref="Helpers.ShowroomImageException">
    /// The file on this PC could not be read.
    /// </exception>
    public async Task UploadPictureAsync(
        PresignResult presign, string filePath, CancellationToken ct = default)
    {
        // An exists answer carries no URL, so callers must skip the upload for it rather than call
        // this.
        if (presign.UploadUrl is null)
            throw new InvalidOperationException("There is no upload link to use.");

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, presign.UploadUrl);
            // Opened inside the try so a missing, locked or unreadable file (IOException,
            // UnauthorizedAccessException) becomes a ShowroomImageException.
            await using FileStream file = File.OpenRead(filePath);
            request.Content = new StreamContent(file);
            foreach (var (name, value) in presign.Headers)
            {
                // Every header from the answer is echoed; leaving one out
                // would break the upload's signature.
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(value);
                else
                    request.Content.Headers.TryAddWithoutValidation(name, value);
            }

            using HttpResponseMessage response = await _storage.SendAsync(request, ct);
            // This exception is not matched by any catch below, so it leaves the method unchanged.
            if (!response.IsSuccessStatusCode)
                throw new ShowroomApiException(
                    ShowroomApiErrorKind.StorageUnavailable,
                    $"Picture storage refused the upload ({(int)response.StatusCode}).",
                    response.StatusCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ShowroomApiException(
                ShowroomApiErrorKind.Offline, "Could not reach picture storage.", inner: ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new Helpers.ShowroomImageException(
                "A picture on this PC could not be read for uploading: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Tells the server an upload has finished.
    /// </summary>
    public async Task ConfirmImageAsync(string sha256, CancellationToken ct = default)
    {
        // The response body is not read; only a failure status matters.
        string body = JsonSerializer.Serialize(new { sha256 = sha256 });
        await SendAsync(HttpMethod.Post, "/api/showroom/images/confirm", body, ct);
    }

    /// <summary>
    /// Fresh download addresses for the requested pictures, and the list of
    /// those the server does not hold.
    /// </summary>
    public async Task<DownloadUrls> GetDownloadUrlsAsync(
        IEnumerable<string> sha256s, CancellationToken ct = default)
    {
        // The sequence is materialised once here.
        string body = JsonSerializer.Serialize(new { sha256s = sha256s.ToArray() });
        string response = await SendAsync(HttpMethod.Post,
            "/api/showroom/images/download-urls", body, ct);

        return Read(response, root =>
        {
            var urls = new Dictionary<string, string>();
            // "urls" is required; any non-object value yields an empty map.
            JsonElement map = root.GetProperty("urls");
            if (map.ValueKind == JsonValueKind.Object)
                foreach (var prop in map.EnumerateObject())
                    urls[prop.Name] = prop.Value.GetString() ?? "";

            // Unlike PutDesignAsync, null entries become "" and are kept.
            var missing = root.TryGetProperty("missing", out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
                : [];

            return new DownloadUrls(urls, missing);
        });
    }

    /// <summary>
    /// Downloads one picture's bytes from a URL given by
    /// <see cref="GetDownloadUrlsAsync"/>. The caller checks the bytes.
    /// </summary>
    /// <exception cref="ShowroomApiException">
    /// <see cref="ShowroomApiErrorKind.Offline"/> if storage cannot be
    /// reached; <see cref="ShowroomApiErrorKind.StorageUnavailable"/> if it
    /// refuses the download.
    /// </exception>
    /// <exception cref="Helpers.ShowroomImageException">
    /// The download is larger than <see cref="MaxDownloadBytes"/>.
    /// </exception>
    public async Task<byte[]> DownloadPictureAsync(
        string url, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage response = await _storage.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new ShowroomApiException(
                    ShowroomApiErrorKind.StorageUnavailable,
                    $"Picture storage refused the download ({(int)response.StatusCode}).",
                    response.StatusCode);

            // The declared size is checked first, but the count of bytes
            // actually read is what decides how much gets buffered.
            if (response.Content.Headers.ContentLength > MaxDownloadBytes)
                throw new Helpers.ShowroomImageException(
                    "A picture from the server was far too large and was not downloaded.");

            // With no Content-Length the comparison above is false, so only this loop limits such
            // a download.
            await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            // 81,920 bytes per read; the cap is checked per chunk.
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct)) > 0)
            {
                // Checked before writing, so the buffer never exceeds the cap: exactly 41,943,040
                // bytes is accepted, one byte more is refused.
                if (buffer.Length + read > MaxDownloadBytes)
                    throw new Helpers.ShowroomImageException(
                        "A picture from the server was far too large and was not downloaded.");
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                         or IOException)
        {
            throw new ShowroomApiException(
                ShowroomApiErrorKind.Offline, "Could not reach picture storage.", inner: ex);
        }
    }

    // ---- transport

    private async Task<string> SendAsync(
        HttpMethod method, string path, string? jsonBody, CancellationToken ct)
    {
        // Read on every call. A missing or empty token fails as Unauthorized before any network
        // traffic.
        string token = _db.GetAppSetting("access_token") ?? "";
        if (token.Length == 0)
            throw new ShowroomApiException(ShowroomApiErrorKind.Unauthorized, "You are not signed in.");

        try
        {
            using var request = new HttpRequestMessage(method, _apiUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (jsonBody is not null)
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await _api.SendAsync(request, ct);

            // The body is read before the status check so MapError can use the server's error
            // JSON.
            string body = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return body;

            // MapError returns the exception and it is thrown here; ShowroomApiException is not in
            // the catch filter below, so it passes out as mapped.
            throw MapError(response.StatusCode, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new ShowroomApiException(
                ShowroomApiErrorKind.Offline, "Could not reach the server.", inner: ex);
        }
    }

    // A conflict answer can carry the server's current copy of the design it
    // refused ({"server": {...}}).
    private static ShowroomApiException MapError(HttpStatusCode status, string body)
    {
        string? code = null;
        string? message = null;
        RemoteDesign? server = null;
        try
        {
            // An empty or non-JSON body throws JsonException here and leaves code, message and
            // server null.
            using var document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                code = root.TryGetProperty("error", out var c) && c.ValueKind == JsonValueKind.String
                    ? c.GetString() : null;
                message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString() : null;
                if (root.TryGetProperty("server", out var s) && s.ValueKind == JsonValueKind.Object)
                    server = ParseDesign(s);
            }
        }
        catch (JsonException)
        {
            // Not our JSON (an error page from a proxy or Wi-Fi sign-in):
            // the status code has to tell the story.
        }

        // The server's own message wins; otherwise e.g. "The server answered 500."
        string text = message ?? $"The server answered {(int)status}.";
        // 429 is reported as Offline so callers treat it as retry-later. An unknown-route 404
        // ignores the server's message and uses fixed text.
        return status switch
        {
            HttpStatusCode.Unauthorized =>
                new ShowroomApiException(ShowroomApiErrorKind.Unauthorized, text, status),
            // An account not switched on for the showroom is told apart from
            // a plain authorisation failure.
            HttpStatusCode.Forbidden =>
                code == "showroom_disabled"
                    ? new ShowroomApiException(ShowroomApiErrorKind.Disabled, text, status)
                    : new ShowroomApiException(ShowroomApiErrorKind.Unauthorized, text, status),
            // A missing design carries "not_found"; any other 404 means the
            // route itself is unknown.
            HttpStatusCode.NotFound =>
                code == "not_found"
                    ? new ShowroomApiException(ShowroomApiErrorKind.NotFound, text, status)
                    : new ShowroomApiException(ShowroomApiErrorKind.Unsupported,
                        "The server does not support sign designs yet.", status),
            HttpStatusCode.Conflict =>
                new ShowroomApiException(ShowroomApiErrorKind.Conflict, text, status)
                    { ServerVersion = server },
            HttpStatusCode.UnprocessableEntity => code switch
            {
                "quota_exceeded" => new ShowroomApiException(ShowroomApiErrorKind.QuotaExceeded, text, status),
                "not_uploaded" or "size_mismatch" =>
                    new ShowroomApiException(ShowroomApiErrorKind.UploadRejected, text, status),
                _ => new ShowroomApiException(ShowroomApiErrorKind.Validation, text, status),
            },
            HttpStatusCode.ServiceUnavailable =>
                new ShowroomApiException(ShowroomApiErrorKind.StorageUnavailable, text, status),
            HttpStatusCode.TooManyRequests =>
                new ShowroomApiException(ShowroomApiErrorKind.Offline,
                    "The server asked for a pause. Try again shortly.", status),
            _ => new ShowroomApiException(ShowroomApiErrorKind.Server, text, status),
        };
    }

    // ---- parsing

    /// <summary>
    /// True for every JSON shape mismatch this client does not try to
    /// recover from -- see <see cref="Read{T}"/>. Also used for the
    /// per-entry skip in <see cref="ListDesignsAsync"/>.
    /// </summary>
    private static bool IsReadError(Exception ex) =>
        ex is JsonException or KeyNotFoundException or InvalidOperationException
           or FormatException or ArgumentException or OverflowException;

    private static T Read<T>(string body, Func<JsonElement, T> read)
    {
        try
        {
            // The document is disposed when this returns, so the delegate must copy out what it
            // needs (strings, numbers, GetRawText) and never return a JsonElement.
            using var document = JsonDocument.Parse(body);
            return read(document.RootElement);
        }
        catch (Exception ex) when (IsReadError(ex))
        {
            // The Wi-Fi hint is included because a sign-in page can answer 200 with HTML.
            throw new ShowroomApiException(
                ShowroomApiErrorKind.BadResponse,
                "The server's answer could not be understood. " +
                "If this PC uses a Wi-Fi sign-in page, sign in and try again.",
                inner: ex);
        }
    }

    private static RemoteDesign ParseDesign(JsonElement element)
    {
        // The data may be null or absent.
        string? data = element.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
            ? d.GetRawText()
            : null;
        return new RemoteDesign(ParseSummary(element), data);
    }

    private static RemoteDesignSummary ParseSummary(JsonElement element)
    {
        return new RemoteDesignSummary(
            Guid: element.GetProperty("guid").GetString() ?? "",
            Name: element.GetProperty("name").GetString() ?? "",
            WidthMm: element.GetProperty("width_mm").GetDouble(),
            HeightMm: element.GetProperty("height_mm").GetDouble(),
            UpdatedAtUtc: ParseWireTime(element.GetProperty("updated_at").GetString() ?? ""),
            Deleted: element.TryGetProperty("deleted", out var del) && del.ValueKind == JsonValueKind.True);
    }

    // ---- wire times

    // A UTC instant is always sent with seven fractional digits and a
    // literal "Z" suffix.
    public static string ToWire(DateTime utc) =>
        ShowroomTime.AsUtc(utc).ToString(WireTimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// A time without an offset is taken as UTC, and the result is always Kind Utc;
    /// "11:20:00+01:00" comes back as 10:20 UTC. Bad text throws FormatException, which IsReadError
    /// covers.
    /// </summary>
    public static DateTime ParseWireTime(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
