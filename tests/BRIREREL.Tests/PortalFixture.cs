using System.Text.Json;
using BRIREREL.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace BRIREREL.Tests;

/// <summary>
/// Starts the stand-in portal (stubs/PortalStub) in-process on 127.0.0.1 with a free port, points
/// ApiSettings:BaseUrl in App.Configuration at it and signs in. The default database that the
/// services open lies in a temporary folder (XDG_CONFIG_HOME), so no test touches the real one.
/// </summary>
public sealed class PortalFixture : IAsyncLifetime
{
    public const string Email = "dealer@example.com";
    public const string Password = "plates123";

    private readonly string _configHome = Path.Combine(Path.GetTempPath(), $"brirerel-portal-{Guid.NewGuid():N}");
    private WebApplication _app;

    public string BaseUrl { get; private set; }
    /// <summary>The token from the sign-in made at start.</summary>
    public string Token { get; private set; }
    /// <summary>The user object that sign-in answered with.</summary>
    public string UserJson { get; private set; }

    public async Task InitializeAsync()
    {
        // GetFolderPath(ApplicationData) reads XDG_CONFIG_HOME on each call, and only a folder that
        // exists counts.
        Directory.CreateDirectory(_configHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);

        _app = PortalStub.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
        App.Configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiSettings:BaseUrl"] = BaseUrl })
            .Build();
        (Token, UserJson) = await SignInAsync();
    }

    /// <summary>
    /// Signs in the way the program does (multipart form to /api/login) and returns a new token
    /// with the user object.
    /// </summary>
    public async Task<(string Token, string UserJson)> SignInAsync(string email = Email, string password = Password)
    {
        using var http = new HttpClient();
        using var form = new MultipartFormDataContent
        {
            { new StringContent(email), "email" },
            { new StringContent(password), "password" },
            { new StringContent("test-machine"), "machine_hash" },
            { new StringContent("tests"), "machine_label" },
        };
        using var response = await http.PostAsync(BaseUrl + "/api/login", form);
        response.EnsureSuccessStatusCode();
        using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return (answer.RootElement.GetProperty("access_token").GetString()!, answer.RootElement.GetProperty("user").GetRawText());
    }

    /// <summary>
    /// Stores the start-up sign-in in the default database, as the program does after login, and
    /// returns that database.
    /// </summary>
    public DatabaseService SignInDefaultDatabase()
    {
        var db = new DatabaseService();
        db.SaveUserDetails(UserJson);
        db.SaveAccessToken(Token);
        return db;
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_configHome, recursive: true);
    }
}

/// <summary>Tests that talk to the stand-in portal share one running instance.</summary>
[CollectionDefinition(Name)]
public sealed class PortalCollection : ICollectionFixture<PortalFixture>
{
    public const string Name = "Portal";
}
