/*
 * Checks ProxyConfigService's per-profile proxy store, a JSON file under a temporary folder. It
 * covers validation and normalization on save, reloading by a fresh instance, building the
 * upstream endpoint from saved or draft settings, keeping a stored protected password only while
 * the connection stays the same, and the public DTO's proxy-use and restart flags.
 */
using System.Text.Json;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

/// <summary>
/// DPAPI does not run here, so every case keeps passwords blank or leaves a stored ciphertext unopened.
/// </summary>
public sealed class ProxyConfigServiceTests : IDisposable
{
    /// <summary>
    /// The exact error returned when the connection changes but the password is left blank.
    /// </summary>
    private const string Rejoin = "When changing proxy Host, Port, or Username, please re-enter the Password.";
    private readonly string _dir = Directory.CreateTempSubdirectory("ixvero-proxy-").FullName;
    private string ProxyFile => Path.Combine(_dir, "data", "proxies.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Builds a builtin request with blank password fields, so tests never need the protected
    /// password.
    /// </summary>
    private static ProxyUpdateRequest Builtin(string host = "proxy.example", int port = 3128, string user = "u",
        string type = "http", string name = "") => new("builtin", name, type, host, port, user, "", "");

    [Fact]
    public void SaveProxy_BuiltinIsStoredAndReloaded_DirectRemovesIt()
    {
        var service = new ProxyConfigService(ProxyFile);

        // The ID is trimmed and matched regardless of case, a newline in the name becomes a space,
        // and the type " SOCKS5" is stored as "socks5".
        var (ok, error, saved) = service.SaveProxy(" nc-02 ", Builtin(name: "Line1\nLine2", type: " SOCKS5"));

        Assert.True(ok, error);
        Assert.Equal("Line1 Line2", saved!.Name);
        Assert.True(new ProxyConfigService(ProxyFile).TryBuildUpstream("NC-02", out var upstream, out error));
        Assert.Equal(new UpstreamProxyEndpoint("socks5", "proxy.example", 3128, "u", ""), upstream);

        // Any mode other than builtin removes the saved entry and returns success with no saved
        // record.
        Assert.Equal((true, (string?)null, (StoredProfileProxy?)null), service.SaveProxy("NC-02", Builtin() with { Mode = "Direct?" }));
        Assert.False(new ProxyConfigService(ProxyFile).TryBuildUpstream("NC-02", out upstream, out error));
        // With nothing saved there is no upstream and no error either.
        Assert.Equal((null, null), (upstream, error));
        // An ID the service does not accept is refused before anything is validated or saved.
        Assert.Equal((false, "Invalid profile ID 'NC-13'.", (StoredProfileProxy?)null), service.SaveProxy("NC-13", Builtin()));
    }

    /// <summary>
    /// The host is trimmed and brackets are stripped from "[::1]". An unsupported type such as
    /// socks4 falls back to http, while a host containing "user@" and port 0 are refused with the
    /// messages shown.
    /// </summary>
    [Theory]
    [InlineData(" proxy.example ", 1, "https", "proxy.example", "https")]
    [InlineData("[::1]", 65535, "socks4", "::1", "http")]
    [InlineData("user@proxy.example", 8080, "http", "Proxy host is required.", null)]
    [InlineData("proxy.example", 0, "http", "Proxy port must be between 1 and 65535.", null)]
    public void SaveProxy_AppliesHostPortAndTypeRules(string host, int port, string type, string expected, string? expectedType)
    {
        var service = new ProxyConfigService(ProxyFile);

        var (ok, error, saved) = service.SaveProxy("NC-01", Builtin(host, port, type: type));
        // Draft building must apply the same rules and give the same result as saving.
        var draft = service.TryBuildDraftUpstream("NC-01", Builtin(host, port, type: type));

        Assert.Equal(expectedType is not null, ok);
        Assert.Equal(ok, draft.Ok);
        if (ok)
        {
            Assert.Equal((expected, expectedType), (saved!.Host, saved.Type));
            Assert.Equal(new UpstreamProxyEndpoint(expectedType!, expected, port, "u", ""), draft.Upstream);
        }
        else
        {
            Assert.Equal(expected, error);
            Assert.Equal(expected, draft.Error);
            // A refused save leaves no file behind.
            Assert.False(File.Exists(ProxyFile));
        }
    }

    /// <summary>
    /// A blank password keeps the stored protected one only while host, port and user match, with
    /// the host compared without regard to case. Any change refuses the save and leaves the stored
    /// entry and the file untouched.
    /// </summary>
    [Theory]
    [InlineData("proxy.example", 3128, "u", true)]
    [InlineData("PROXY.example", 3128, "u", true)]
    [InlineData("other.example", 3128, "u", false)]
    public void BlankPassword_IsKeptOnlyWhileHostPortAndUserStay(string host, int port, string user, bool kept)
    {
        var stored = new StoredProfileProxy("builtin", "old", "http", "proxy.example", 3128, "u", "dpapi:sealed", "",
            LastTestOk: true, LastTestIp: "203.0.113.7");
        Directory.CreateDirectory(Path.GetDirectoryName(ProxyFile)!);
        // The key is stored in lowercase, yet lookups by "NC-03" still find it.
        File.WriteAllText(ProxyFile, JsonSerializer.Serialize(new Dictionary<string, StoredProfileProxy> { ["nc-03"] = stored }));
        var service = new ProxyConfigService(ProxyFile);
        var before = File.ReadAllText(ProxyFile);

        var (ok, error, saved) = service.SaveProxy("NC-03", Builtin(host, port, user, name: "renamed"));

        Assert.Equal(kept, ok);
        if (kept)
        {
            Assert.Equal("dpapi:sealed", saved!.ProtectedPassword);
            // Only the name changed for the connection, so the last test result survives.
            Assert.Equal((true, "203.0.113.7"), (saved.LastTestOk, saved.LastTestIp));
            Assert.Equal("renamed", new ProxyConfigService(ProxyFile).GetStored("NC-03")!.Name);
        }
        else
        {
            Assert.Equal(Rejoin, error);
            Assert.Equal(stored, service.GetStored("NC-03"));
            Assert.Equal(before, File.ReadAllText(ProxyFile));
            Assert.Equal((false, Rejoin, (UpstreamProxyEndpoint?)null),
                service.TryBuildDraftUpstream("NC-03", Builtin(host, port, user)));
        }
    }

    /// <summary>
    /// Chrome uses the proxy only when a proxy is saved, the forwarder runs and the window is open
    /// with a Chrome argument matching the forwarder URL, ignoring case and spaces. A restart is
    /// needed when the window is open and its argument disagrees with that state. A closed window
    /// reports neither flag.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, "http://127.0.0.1:5000", true, false)]
    [InlineData(true, true, true, " HTTP://127.0.0.1:5000 ", true, false)]
    [InlineData(true, true, true, null, false, true)]
    [InlineData(true, false, true, "http://127.0.0.1:5000", false, true)]
    [InlineData(true, true, false, "http://127.0.0.1:5000", false, false)]
    [InlineData(false, false, true, "http://127.0.0.1:5000", false, true)]
    public void BuildPublicDto_ReportsProxyUseAndRestartNeed(bool saved, bool running, bool open, string? chromeArg,
        bool usingProxy, bool needsRestart)
    {
        var service = new ProxyConfigService(ProxyFile);
        if (saved) service.SaveProxy("NC-04", Builtin(user: "alice"));
        var forwarder = new ForwarderStatusSnapshot(running, running ? 5000 : 0, running ? "http://127.0.0.1:5000" : null, null);

        var dto = service.BuildPublicDto("NC-04", forwarder, open, chromeArg);

        Assert.Equal((usingProxy, needsRestart), (dto.ChromeUsingProxy, dto.NeedsRestart));
        Assert.Equal(saved ? ("builtin", "alice") : ("direct", ""), (dto.Mode, dto.Username));
        // The password was blank, so the DTO reports none.
        Assert.False(dto.HasPassword);
        Assert.Equal(forwarder.ProxyServerUrl, dto.ForwarderUrl);
    }
}
