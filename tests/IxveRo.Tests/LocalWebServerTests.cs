/*
 * Exercises LocalWebServer over real HTTP on loopback, with FakeGameWindowController behind it
 * recording each call it receives in Calls. InitializeAsync writes an index.html template holding
 * two token placeholders into a temporary root, seeds one open and one closed profile card, and
 * starts the server with session-token enforcement before each test runs. Send attaches the
 * session token and the client header by default, so each case only turns off or adds the headers
 * it is about. The tests then check the status code, the body text and which calls reached the
 * fake.
 */
using System.Net;
using System.Text;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public sealed class LocalWebServerTests : IAsyncLifetime
{
    private readonly FakeGameWindowController _fake = new();
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own folder, fake and
    /// server.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ixvero-web-").FullName;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before any test method touches it.
    /// </summary>
    private LocalWebServer _server = null!;

    public async Task InitializeAsync()
    {
        File.WriteAllText(Path.Combine(_root, "index.html"), "<meta content=\"__SESSION_TOKEN__\"><p>__SESSION_TOKEN__</p>");
        _fake.Cards.Add(Card("NC-01", isOpen: true));
        _fake.Cards.Add(Card("NC-02", isOpen: false));
        // Port 0 lets the operating system pick a free port, so parallel runs do not collide;
        // BoundPort reports the port actually bound.
        _server = new LocalWebServer(_fake, 0, _root, enforceSessionToken: true);
        await _server.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // Teardown order matters: the client goes first, the server is disposed next, and the
        // folder it served from is deleted last.
        _http.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The number is parsed from the characters after the three-character prefix, e.g. "NC-02"
    /// gives 2; isOpen sets both the "Open"/"Closed" text and the flag.
    /// </summary>
    private static ProfileCardDto Card(string id, bool isOpen) =>
        new(id, int.Parse(id[3..]), id, isOpen ? "Open" : "Closed", "", "", "", "", isOpen, "", "");

    // "{port}" in host and origin stands for the bound port.
    private async Task<(HttpStatusCode Code, string Body)> Send(string method, string path, string? json = null, bool token = true,
        bool client = true, string? origin = null, string? host = null, string? site = null, HttpContent? content = null)
    {
        // BoundPort is read at send time, so the URL always targets the port the server actually
        // got.
        using var req = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{_server.BoundPort}{path}")
        {
            Content = content ?? (json is null ? null : new StringContent(json, Encoding.UTF8, "application/json"))
        };
        if (token) req.Headers.Add(LocalApiSecurity.SessionTokenHeaderName, _server.SessionToken);
        if (client) req.Headers.Add(LocalApiSecurity.ClientHeaderName, LocalApiSecurity.ExpectedClientHeaderValue);
        // TryAddWithoutValidation lets a case send any Origin text without the header parser
        // rejecting it first.
        if (origin is not null) req.Headers.TryAddWithoutValidation("Origin", origin.Replace("{port}", _server.BoundPort.ToString()));
        if (host is not null) req.Headers.Host = host.Replace("{port}", _server.BoundPort.ToString());
        if (site is not null) req.Headers.Add("Sec-Fetch-Site", site);
        // The body is read inside Send, before the response is disposed.
        using var res = await _http.SendAsync(req);
        return (res.StatusCode, await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Dashboard_IsServedWithThisRunsTokenAndTheControllerLearnsThePort()
    {
        Assert.True(_server.BoundPort > 0);
        Assert.Equal(_server.BoundPort, _fake.BoundPort);
        Assert.Equal($"http://127.0.0.1:{_server.BoundPort}/", _fake.DashboardUrl);
        // A 48-character lowercase hex token carries 24 bytes.
        Assert.Matches("^[0-9a-f]{48}$", _server.SessionToken);

        using var page = await _http.GetAsync(_server.DashboardUrl);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // Both placeholders in the template are replaced, not just the first one.
        Assert.Equal($"<meta content=\"{_server.SessionToken}\"><p>{_server.SessionToken}</p>", html);
        Assert.True(page.Headers.CacheControl!.NoStore);
        Assert.Equal("nosniff", page.Headers.GetValues("X-Content-Type-Options").Single());

        // The static copy is not rewritten; a missing page is a 404.
        Assert.Contains("__SESSION_TOKEN__", await _http.GetStringAsync(_server.DashboardUrl + "index.html"));
        // Paths outside the API need no token, so this request fails only because the page does
        // not exist.
        Assert.Equal(HttpStatusCode.NotFound, (await Send("GET", "/quick-switch", token: false)).Code);
    }

    /// <summary>
    /// /api/status answers without the token or client header, but /api/profiles is refused.
    /// /apistatus gets 404 rather than 403, so the guard does not treat it as an API path.
    /// </summary>
    [Theory]
    [InlineData("GET", "/api/status", false, false, null, null, null, 200)]
    [InlineData("GET", "/api/profiles", false, false, null, null, null, 403)]
    [InlineData("GET", "/apistatus", false, false, null, null, null, 404)]
    public async Task Guard_ProtectsTheApiOnly(string method, string path, bool token, bool client, string? origin, string? host,
        string? site, int expected)
    {
        var (code, body) = await Send(method, path, token: token, client: client, origin: origin, host: host, site: site);

        Assert.Equal(expected, (int)code);
        if (expected == 403)
        {
            Assert.Contains("\"error\":\"Forbidden: ", body);
            // A refused request must never reach the controller.
            Assert.Empty(_fake.Calls);
        }
    }

    /// <summary>
    /// The controller's 404 and 409 pass through unchanged, while any other failure status, such as
    /// 500, becomes 400. The deleteProfile query becomes the flag in the recorded call, and a
    /// missing query records False.
    /// </summary>
    [Theory]
    [InlineData(true, 200, 200, "", "False")]
    [InlineData(false, 404, 404, "?deleteProfile=true", "True")]
    [InlineData(false, 409, 409, "?deleteProfile=false", "False")]
    [InlineData(false, 500, 400, "", "False")]
    public async Task DeleteSlot_PassesOnOnlyTheControllersNotFoundAndConflict(bool success, int status, int expected, string query,
        string deleteData)
    {
        _fake.DeleteResult = (success, status, "why");

        var (code, body) = await Send("DELETE", "/api/profiles/NC-02" + query);

        Assert.Equal(expected, (int)code);
        Assert.Contains(success ? "\"message\":\"why\"" : "\"error\":\"why\"", body);
        Assert.Equal("DeleteSlot:NC-02:" + deleteData, Assert.Single(_fake.Calls));
    }

    /// <summary>
    /// Resting the closed card NC-02 gives 409 with nothing failing. Failed focus, wake and reload
    /// give 409, and the other failed actions give 400. The unknown NC-99 gives 400 even though a
    /// failing reload on a known ID gives 409.
    /// </summary>
    [Theory]
    [InlineData("/api/profiles/NC-01/rest", "", 200)]
    [InlineData("/api/profiles/NC-02/rest", "", 409)]
    [InlineData("/api/profiles/NC-01/focus", "Focus", 409)]
    [InlineData("/api/profiles/NC-01/wake", "Wake", 409)]
    [InlineData("/api/profiles/NC-01/reload", "Reload", 409)]
    [InlineData("/api/profiles/NC-99/reload", "Reload", 400)]
    [InlineData("/api/profiles/NC-01/open", "Open", 400)]
    [InlineData("/api/profiles/NC-01/restart", "Restart", 400)]
    [InlineData("/api/profiles/NC-01/close", "Close", 400)]
    [InlineData("/api/profiles/NC-01/dismiss-alert", "Dismiss", 400)]
    [InlineData("/api/profiles/add", "AddSlot", 400)]
    public async Task ProfileActions_MapAFailureToItsStatus(string path, string failing, int expected)
    {
        if (failing != "") _fake.Failing.Add(failing);

        var (code, body) = await Send("POST", path);

        Assert.Equal(expected, (int)code);
        Assert.Contains(expected == 200 ? "\"success\":true" : "\"error\":", body);
    }

    [Theory]
    [InlineData("PUT", "/api/profiles/NC-01/alert", "{\"healthAlertEnabled\":true}", 200, "HealthAlert:NC-01:True")]
    [InlineData("GET", "/api/profiles/NC-99/proxy", null, 400, null)]
    [InlineData("GET", "/api/sounds/processFailed", null, 404, null)]
    public async Task InvalidIdsAndMissingItems_AreRefused(string method, string path, string? json, int expected, string? call)
    {
        var (code, body) = await Send(method, path, json);

        Assert.Equal(expected, (int)code);
        // The NC-99 cases must name the bad ID in the body.
        if (path.Contains("NC-99", StringComparison.OrdinalIgnoreCase)) Assert.Contains("Invalid profile ID", body);
        if (call is not null) Assert.Equal(call, Assert.Single(_fake.Calls));
    }

    /// <summary>
    /// An empty body is accepted as a draft with a blank host, and property names match regardless
    /// of case. A port sent as a string, or malformed JSON, gets 400 before the controller is
    /// called.
    /// </summary>
    [Theory]
    [InlineData("", 200, "TestProxy:NC-01:")]
    [InlineData("{\"HOST\":\"p.example\",\"port\":8080}", 200, "TestProxy:NC-01:p.example")]
    [InlineData("{\"host\":\"p.example\",\"port\":\"8080\"}", 400, null)]
    [InlineData("{host:", 400, null)]
    public async Task ProxyTest_ParsesItsDraftByHand(string payload, int expected, string? call)
    {
        // StringContent without a media type is sent as text/plain, so the server reads the body
        // whatever its content type.
        var (code, body) = await Send("POST", "/api/profiles/NC-01/proxy/test", content: new StringContent(payload));

        Assert.Equal(expected, (int)code);
        if (call is null)
        {
            Assert.Contains("Invalid proxy test payload.", body);
            Assert.Empty(_fake.Calls);
        }
        else Assert.Equal(call, Assert.Single(_fake.Calls));
    }

    /// <summary>
    /// The cap is inclusive: 5 × 1024 × 1024 = 5,242,880 bytes are accepted, and 5,242,881 are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(5 * 1024 * 1024, 200)]
    [InlineData(5 * 1024 * 1024 + 1, 400)]
    public async Task SoundUpload_IsCappedAtFiveMiB(int size, int expected)
    {
        var (code, body) = await Send("POST", "/api/sounds/processFailed", content: new ByteArrayContent(new byte[size]));

        Assert.Equal(expected, (int)code);
        // The recorded call carries the received byte count, which shows the whole body arrived.
        if (expected == 200) Assert.Equal("SaveSound:processFailed:" + size, Assert.Single(_fake.Calls));
        else
        {
            Assert.Contains("exceeds 5 MB", body);
            Assert.Empty(_fake.Calls);
        }
    }

    [Fact]
    public async Task Shutdown_AnswersFirstThenAsksTheController()
    {
        var requested = new TaskCompletionSource();
        // TrySetResult keeps a repeated event from throwing.
        _fake.ShutdownRequested += (_, _) => requested.TrySetResult();

        var (code, _) = await Send("POST", "/api/shutdown");

        Assert.Equal(HttpStatusCode.OK, code);
        // The 200 response is already in hand here, so the controller event only has to follow
        // within 5 s.
        await requested.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
