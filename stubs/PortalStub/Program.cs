// PortalStub: a STAND-IN for the vendor's web portal, which cannot be had here.
// It does the portal's work for real, in memory, seeded from data/*.json (accounts, the plate
// catalogue, vehicles): sign-in issuing bearer tokens, the user record, template pairs, the plate
// catalogue, print counts, the registration lookup, and the Showroom design and picture store
// with the upload and download URLs it hands out and serves itself. Tokens are checked on every
// authenticated call. It is a licence server too and always answers is_license_valid: false, so
// the program's licence check refuses, as it must.
// Start: dotnet run --project stubs/PortalStub -- --urls http://127.0.0.1:5080
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace PortalStub;

public static class Program
{
    /// <summary>Designs one account may hold before a new one is refused with quota_exceeded.</summary>
    private const int MaxDesigns = 500;
    private const long MaxPictureBytes = 40L * 1024 * 1024;

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the portal with the given arguments (e.g. --urls); tests start it in-process.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var portal = new Portal(Path.Combine(AppContext.BaseDirectory, "data"));

        app.MapGet("/api/test", () => Results.Json(new { message = "API is working" }));

        app.MapPost("/api/login", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string email = form["email"].ToString().Trim(), password = form["password"].ToString();
            if (email.Length == 0 || password.Length == 0)
                return Results.Json(new { message = "The given data was invalid.", errors = new Dictionary<string, string[]>
                    { [email.Length == 0 ? "email" : "password"] = ["This field is required."] } }, statusCode: 422);
            lock (portal)
            {
                var account = portal.Accounts.FirstOrDefault(a =>
                    a.Email.Equals(email, StringComparison.OrdinalIgnoreCase) && a.Password == password);
                if (account is null)
                    return Results.Json(new { message = "Invalid email or password." }, statusCode: 401);
                string machine = form["machine_hash"].ToString();
                if (machine.Length > 0 && !account.Machines.Contains(machine))
                {
                    if (account.Machines.Count >= account.MachineLimit)
                        return Results.Json(new { message = $"This account is already used on {account.MachineLimit} machine(s), its limit." }, statusCode: 403);
                    account.Machines.Add(machine);
                }
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                portal.Tokens[token] = account;
                return Results.Json(new { access_token = token, user = account.User() });
            }
        });

        app.MapPost("/api/user", (HttpContext c) => portal.Authed(c, a => Results.Json(new { data = a.User() })));

        app.MapGet("/api/plate-templates", (HttpContext c) =>
            portal.Authed(c, a => Results.Json(new { templates = a.Templates })));

        app.MapPost("/api/plate-templates/sync", async (HttpContext c) =>
        {
            var body = await ReadJson(c.Request);
            return portal.Authed(c, a =>
            {
                if (!Prop(body, "templates", JsonValueKind.Array, out var list))
                    return Results.Json(new { message = "The templates field must be a list.", errors = new { templates = new[] { "The templates field must be a list." } } }, statusCode: 422);
                // A pair without a usable guid cannot be told apart from the others, so it is skipped.
                var kept = list.EnumerateArray()
                    .Where(t => t.ValueKind == JsonValueKind.Object && t.TryGetProperty("guid", out var g)
                        && g.ValueKind == JsonValueKind.String && Guid.TryParse(g.GetString(), out _))
                    .ToList();
                int replaced = a.Templates.Count;
                a.Templates = kept;
                return Results.Json(new
                {
                    message = "Templates replaced",
                    created = kept.Count,
                    skipped = list.GetArrayLength() - kept.Count,
                    replaced_count = replaced,
                    templates = kept.Select(t => new { guid = t.GetProperty("guid").GetString() }),
                });
            });
        });

        app.MapGet("/api/fetchplates", (HttpContext c) =>
            portal.Authed(c, _ => Results.Text(portal.PlatesJson, "application/json")));

        app.MapPost("/api/print-count", async (HttpContext c) =>
        {
            var body = await ReadJson(c.Request);
            return portal.Authed(c, a =>
            {
                if (!Prop(body, "prints", JsonValueKind.Array, out var prints))
                    return Results.Json(new { success = false, message = "The prints field must be a list." }, statusCode: 422);
                a.Prints += prints.GetArrayLength();
                return Results.Json(new { success = true, amount_of_prints = a.Prints });
            });
        });

        app.MapPost("/api/regcheck", async (HttpContext c) =>
        {
            string reg = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync())["reg"].ToString() : "";
            return portal.Authed(c, _ =>
            {
                reg = reg.Replace(" ", "").ToUpperInvariant();
                if (reg.Length == 0)
                    return Results.Json(new { message = "A registration is required." }, statusCode: 400);
                var vehicle = portal.Vehicles.FirstOrDefault(v => v.GetProperty("registrationNumber").GetString() == reg);
                return vehicle.ValueKind == JsonValueKind.Undefined
                    ? Results.Json(new { message = "Vehicle not found." }, statusCode: 404)
                    : Results.Json(new { data = vehicle });
            });
        });

        // ---- Showroom designs

        app.MapGet("/api/showroom/designs", (HttpContext c) => portal.Showroom(c, a =>
            Results.Json(new { designs = a.Designs.Values.Select(d => d.Summary()) })));

        app.MapGet("/api/showroom/designs/{guid}", (HttpContext c, string guid) => portal.Showroom(c, a =>
            a.Designs.TryGetValue(guid, out var d) ? Results.Json(new { design = d.Full() }) : NotFound()));

        app.MapPut("/api/showroom/designs/{guid}", async (HttpContext c, string guid) =>
        {
            var body = await ReadJson(c.Request);
            return portal.Showroom(c, a =>
            {
                string? name = Str(body, "name");
                DateTime? at = Time(body);
                if (name is null || name.Length > 255 || at is null
                    || !Prop(body, "width_mm", JsonValueKind.Number, out var w) || w.GetDouble() <= 0
                    || !Prop(body, "height_mm", JsonValueKind.Number, out var h) || h.GetDouble() <= 0
                    || !Prop(body, "data", JsonValueKind.Object, out var data)
                    || !Prop(body, "image_hashes", JsonValueKind.Array, out var hashes)
                    || hashes.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String))
                    return Invalid("name (at most 255 characters), width_mm, height_mm, updated_at, image_hashes and data are required.");
                a.Designs.TryGetValue(guid, out var stored);
                if (stored is not null && stored.UpdatedAt > at)
                    return Results.Json(new { error = "conflict", message = "The server holds a newer version of this design.", server = stored.Full() }, statusCode: 409);
                if ((stored is null || stored.Deleted) && a.Designs.Values.Count(d => !d.Deleted) >= MaxDesigns)
                    return Results.Json(new { error = "quota_exceeded", message = $"This account may hold {MaxDesigns} designs." }, statusCode: 422);
                var design = new Design(guid, string.IsNullOrWhiteSpace(name) ? "Untitled design" : name,
                    w.GetDouble(), h.GetDouble(), at.Value, false, data.Clone());
                a.Designs[guid] = design;
                var missing = hashes.EnumerateArray().Select(x => x.GetString()!).Distinct()
                    .Where(x => !portal.Pictures.ContainsKey(x)).ToList();
                return Results.Json(new { design = design.Summary(), missing_images = missing });
            });
        });

        app.MapDelete("/api/showroom/designs/{guid}", async (HttpContext c, string guid) =>
        {
            var body = await ReadJson(c.Request);
            return portal.Showroom(c, a =>
            {
                DateTime? at = Time(body);
                if (at is null)
                    return Invalid("updated_at is required.");
                if (!a.Designs.TryGetValue(guid, out var stored))
                    return NotFound();
                if (stored.UpdatedAt > at)
                    return Results.Json(new { error = "conflict", message = "The server holds a newer version of this design.", server = stored.Full() }, statusCode: 409);
                // The tombstone stays listed so other PCs learn of the deletion.
                var tombstone = stored with { UpdatedAt = at.Value, Deleted = true, Data = null };
                a.Designs[guid] = tombstone;
                return Results.Json(new { design = tombstone.Summary() });
            });
        });

        // ---- Showroom pictures: presign, upload to the URL handed out, confirm, download

        app.MapPost("/api/showroom/images/presign", async (HttpContext c) =>
        {
            var body = await ReadJson(c.Request);
            return portal.Showroom(c, _ =>
            {
                string? sha = Str(body, "sha256"), mime = Str(body, "mime");
                long size = Prop(body, "size_bytes", JsonValueKind.Number, out var s) && s.TryGetInt64(out var n) ? n : 0;
                if (!IsSha(sha) || mime is not ("image/png" or "image/jpeg") || size <= 0 || size > MaxPictureBytes)
                    return Invalid("sha256 (lower-case hex), size_bytes and mime (image/png or image/jpeg) are required.");
                if (portal.Pictures.ContainsKey(sha!))
                    return Results.Json(new { exists = true });
                string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                portal.Uploads[id] = new Upload(sha!, size, mime);
                return Results.Json(new
                {
                    exists = false,
                    upload_url = $"{c.Request.Scheme}://{c.Request.Host}/storage/uploads/{id}",
                    headers = new Dictionary<string, string> { ["Content-Type"] = mime },
                });
            });
        });

        // Storage takes no bearer token: the upload id in the URL is the permission.
        app.MapPut("/storage/uploads/{id}", async (HttpRequest req, string id) =>
        {
            using var bytes = new MemoryStream();
            await req.Body.CopyToAsync(bytes);
            lock (portal)
            {
                if (!portal.Uploads.TryGetValue(id, out var upload))
                    return Results.NotFound();
                upload.Bytes = bytes.ToArray();
                return Results.Ok();
            }
        });

        app.MapPost("/api/showroom/images/confirm", async (HttpContext c) =>
        {
            var body = await ReadJson(c.Request);
            return portal.Showroom(c, _ =>
            {
                string? sha = Str(body, "sha256");
                if (!IsSha(sha))
                    return Invalid("sha256 is required.");
                if (portal.Pictures.ContainsKey(sha!))
                    return Results.Json(new { sha256 = sha });
                var upload = portal.Uploads.Values.LastOrDefault(u => u.Sha == sha && u.Bytes is not null);
                if (upload is null)
                    return Results.Json(new { error = "not_uploaded", message = "No bytes were uploaded for this picture." }, statusCode: 422);
                if (upload.Bytes!.LongLength != upload.Size)
                    return Results.Json(new { error = "size_mismatch", message = "The uploaded size differs from the announced size." }, statusCode: 422);
                if (Convert.ToHexString(SHA256.HashData(upload.Bytes)).ToLowerInvariant() != sha)
                    return Invalid("The uploaded bytes do not match sha256.");
                portal.Pictures[sha!] = upload;
                foreach (var id in portal.Uploads.Where(u => u.Value.Sha == sha).Select(u => u.Key).ToList())
                    portal.Uploads.Remove(id);
                return Results.Json(new { sha256 = sha });
            });
        });

        app.MapPost("/api/showroom/images/download-urls", async (HttpContext c) =>
        {
            var body = await ReadJson(c.Request);
            return portal.Showroom(c, _ =>
            {
                if (!Prop(body, "sha256s", JsonValueKind.Array, out var list) || list.GetArrayLength() > 100)
                    return Invalid("sha256s must be a list of at most 100 hashes.");
                var wanted = list.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : "").Distinct().ToList();
                return Results.Json(new
                {
                    urls = wanted.Where(portal.Pictures.ContainsKey)
                        .ToDictionary(x => x, x => $"{c.Request.Scheme}://{c.Request.Host}/storage/pictures/{x}"),
                    missing = wanted.Where(x => !portal.Pictures.ContainsKey(x)),
                });
            });
        });

        app.MapGet("/storage/pictures/{sha}", (string sha) =>
        {
            lock (portal)
                return portal.Pictures.TryGetValue(sha, out var p) ? Results.Bytes(p.Bytes!, p.Mime) : Results.NotFound();
        });

        return app;
    }

    private static IResult NotFound() =>
        Results.Json(new { error = "not_found", message = "No such design." }, statusCode: 404);

    private static IResult Invalid(string message) =>
        Results.Json(new { error = "validation_failed", message }, statusCode: 422);

    private static bool IsSha(string? s) => s is { Length: 64 } && s.All(char.IsAsciiHexDigitLower);

    /// <summary>True when <paramref name="o"/> is an object whose <paramref name="name"/> has the given kind.</summary>
    private static bool Prop(JsonElement o, string name, JsonValueKind kind, out JsonElement value)
    {
        value = default;
        return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out value) && value.ValueKind == kind;
    }

    private static string? Str(JsonElement o, string name) =>
        Prop(o, name, JsonValueKind.String, out var v) ? v.GetString() : null;

    private static DateTime? Time(JsonElement o) =>
        DateTime.TryParse(Str(o, "updated_at"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>The request's JSON body; an Undefined element when it is not JSON.</summary>
    private static async Task<JsonElement> ReadJson(HttpRequest req)
    {
        try { return (await JsonDocument.ParseAsync(req.Body)).RootElement; }
        catch (JsonException) { return default; }
    }
}

/// <summary>The portal's whole state, for one running instance.</summary>
internal sealed class Portal
{
    private static readonly JsonSerializerOptions Snake = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public readonly List<Account> Accounts;
    public readonly string PlatesJson;
    public readonly List<JsonElement> Vehicles;
    public readonly Dictionary<string, Account> Tokens = new();
    public readonly Dictionary<string, Upload> Uploads = new();
    /// <summary>Confirmed pictures by SHA-256; content-addressed, so shared by every account.</summary>
    public readonly Dictionary<string, Upload> Pictures = new();

    public Portal(string dataDir)
    {
        Accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(dataDir, "accounts.json")), Snake)!;
        PlatesJson = File.ReadAllText(Path.Combine(dataDir, "plates.json"));
        Vehicles = JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(Path.Combine(dataDir, "vehicles.json")))!;
    }

    /// <summary>Runs <paramref name="handle"/> for the bearer token's account, or answers 401.</summary>
    public IResult Authed(HttpContext c, Func<Account, IResult> handle)
    {
        string header = c.Request.Headers.Authorization.ToString();
        lock (this)
            return header.StartsWith("Bearer ") && Tokens.TryGetValue(header[7..], out var account)
                ? handle(account)
                : Results.Json(new { message = "Unauthenticated." }, statusCode: 401);
    }

    /// <summary>As <see cref="Authed"/>, for accounts with the Showroom switched on.</summary>
    public IResult Showroom(HttpContext c, Func<Account, IResult> handle) => Authed(c, a => a.ShowroomEnabled
        ? handle(a)
        : Results.Json(new { error = "showroom_disabled", message = "The Showroom is not enabled for this account." }, statusCode: 403));
}

internal sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public int MachineLimit { get; set; }
    public string BsauPrefix { get; set; } = "";
    public bool ShowroomEnabled { get; set; }
    public string? LicenseExpiryDate { get; set; }
    public JsonElement CustomButtons { get; set; }

    public HashSet<string> Machines { get; } = new();
    public List<JsonElement> Templates { get; set; } = new();
    public int Prints { get; set; }
    public Dictionary<string, Design> Designs { get; } = new();

    public object User() => new
    {
        name = Name,
        email = Email,
        machine_count = Machines.Count,
        machine_limit = MachineLimit,
        bsau_prefix = BsauPrefix,
        showroom_enabled = ShowroomEnabled,
        custom_buttons = CustomButtons,
        is_license_valid = false,
        license_expiry_date = LicenseExpiryDate,
    };
}

internal sealed record Design(string Guid, string Name, double WidthMm, double HeightMm, DateTime UpdatedAt, bool Deleted, JsonElement? Data)
{
    public Dictionary<string, object?> Summary() => new()
    {
        ["guid"] = Guid,
        ["name"] = Name,
        ["width_mm"] = WidthMm,
        ["height_mm"] = HeightMm,
        ["updated_at"] = UpdatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture),
        ["deleted"] = Deleted,
    };

    public Dictionary<string, object?> Full()
    {
        var full = Summary();
        full["data"] = Data;
        return full;
    }
}

internal sealed record Upload(string Sha, long Size, string Mime)
{
    public byte[]? Bytes { get; set; }
}
