/*
 * Checks settings persistence and normalisation: loading a missing, corrupt or valid file, saving
 * and reloading, clamping or defaulting each stored field on load, adding and removing profile
 * ids, and validating profile ids and HTTPS URLs. Each instance works in its own temp directory,
 * which Dispose removes.
 */
using System.Text.Json;
using IxveRo.Manager.Configuration;
using Xunit;

namespace IxveRo.Tests;

public sealed class AppSettingsTests : IDisposable
{
    private const string NotHttps = "Only valid absolute HTTPS URLs (https://...) are allowed.";
    private readonly string _dir = Directory.CreateTempSubdirectory("ixvero-settings-").FullName;
    /// <summary>
    /// The "sub" folder does not exist at first. The Load tests create it themselves, while the
    /// round-trip test leaves it to Save.
    /// </summary>
    private string SettingsFile => Path.Combine(_dir, "sub", "settings.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// No file, unparsable text and the JSON literal null all fall back to the 800 ms default. A
    /// valid file keeps its 1500.
    /// </summary>
    [Theory]
    [InlineData(null, 800)]
    [InlineData("{ not json", 800)]
    [InlineData("null", 800)]
    [InlineData("{\"StaggerDelayMs\":1500,\"GameUrl\":\"http://play.example/\"}", 1500)]
    public void Load_MissingCorruptOrValidFile(string? content, int expectedDelay)
    {
        if (content is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, content);
        }

        var settings = AppSettings.Load(SettingsFile);

        Assert.Equal(expectedDelay, settings.StaggerDelayMs);
        // The stored http URL reverts to the default as well.
        Assert.Equal(AppSettings.DefaultGameUrl, settings.GameUrl);
        // Loading never writes: a missing file stays missing and a corrupt one is left as it was.
        Assert.Equal(content, File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null);
    }

    [Fact]
    public void Save_ThenLoad_RoundTripsTheNormalisedValues()
    {
        var settings = new AppSettings
        {
            GameUrl = "https://Game.Example/play?x=1",
            StaggerDelayMs = 50,
            BrowserEngine = "WebView2",
            ActiveProfileIds = ["nc-04", "NC-01"],
            ProfileDisplayNames = new()
                { ["NC-02"] = " ", ["NC-04"] = " Farm\r\nfour ", ["NC-05"] = new string('a', 39) + " tail", ["NC-99"] = "x" },
            ProfileAutoRest = new() { ["NC-04"] = true },
        };

        settings.Save(SettingsFile);
        var loaded = AppSettings.Load(SettingsFile);

        // Save leaves no ".tmp" file next to the settings file.
        Assert.False(File.Exists(SettingsFile + ".tmp"));
        // Worked values: the URL host is lower-cased while the path and query are kept, a 50 ms
        // stagger comes back as 200, and the engine name is lower-cased.
        Assert.Equal(("https://game.example/play?x=1", 200, "webview2"), (loaded.GameUrl, loaded.StaggerDelayMs, loaded.BrowserEngine));
        // Ids are upper-cased and sorted, and ProfileCount follows the number of active ids.
        Assert.Equal(["NC-01", "NC-04"], loaded.ActiveProfileIds);
        Assert.Equal(2, loaded.ProfileCount);
        // Names are flattened and cut at 40, blank ones get the default label, unknown ids are dropped.
        Assert.Equal(AppSettings.AllProfileIds, loaded.ProfileDisplayNames.Keys);
        // "\r\n" becomes two spaces, giving "Farm  four". The 39 a's plus " tail" are cut to 40
        // characters, and the trailing space is then trimmed, leaving 39 a's.
        Assert.Equal(("Farm  four", new string('a', 39), AppSettings.CreateDefaultDisplayNames()["NC-02"]),
            (loaded.GetDisplayName("NC-04"), loaded.GetDisplayName("NC-05"), loaded.GetDisplayName("NC-02")));
        Assert.Equal((true, false), (loaded.IsAutoRestEnabled("NC-04"), loaded.IsAutoRestEnabled("NC-01")));
        // The object passed to Save serialises the same as the reloaded one, so Save normalises
        // that instance in place.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
    }

    /// <summary>
    /// Worked rows: 60000 ms is clamped to 10000, an unknown preset falls back to tile-3x2,
    /// SafeMode false is forced to true, and ProfileCount 3 with no id list comes back as 6.
    /// Duplicate and unknown ids are dropped and the rest sorted. When the only id is unknown, the
    /// list is rebuilt as NC-01 up to ProfileCount. Alert maps gain every missing catalog id as
    /// true and lose ids outside it.
    /// </summary>
    [Theory] // The first field named is the one checked.
    [InlineData("\"StaggerDelayMs\":60000", "10000")]
    [InlineData("\"GridColumns\":7", "3")]
    [InlineData("\"WindowSizePreset\":\" 1280X720 \"", "\"1280x720\"")]
    [InlineData("\"WindowSizePreset\":\"4k\"", "\"tile-3x2\"")]
    [InlineData("\"SoundMode\":\" CUSTOM \"", "\"custom\"")]
    [InlineData("\"BrowserEngine\":\"firefox\"", "\"chrome\"")]
    [InlineData("\"ScreenRestMode\":\"Compact-Visible\"", "\"compact-visible\"")]
    [InlineData("\"ScreenRestWindowBehavior\":\"huge\"", "\"keep\"")]
    [InlineData("\"WeightAlertThresholdPercent\":10", "50")]
    [InlineData("\"AutoRestMinutes\":2", "0")]
    [InlineData("\"RestCpuCapBasisPoints\":250", "0")]
    [InlineData("\"SafeMode\":false", "true")]
    [InlineData("\"ProfileCount\":3", "6")]
    [InlineData("\"ProfileCount\":9,\"ActiveProfileIds\":[]", "9")]
    [InlineData("\"ActiveProfileIds\":[\"nc-05\",\"NC-02\",\"NC-05\",\"x\"]", "[\"NC-02\",\"NC-05\"]")]
    [InlineData("\"ActiveProfileIds\":[\"NC-99\"],\"ProfileCount\":7",
        "[\"NC-01\",\"NC-02\",\"NC-03\",\"NC-04\",\"NC-05\",\"NC-06\",\"NC-07\"]")]
    [InlineData("\"ProfileDeathAlerts\":{\"NC-02\":false,\"NC-13\":false},\"ProfileHealthAlerts\":null",
        "{\"NC-01\":true,\"NC-02\":false,\"NC-03\":true,\"NC-04\":true,\"NC-05\":true,\"NC-06\":true," +
        "\"NC-07\":true,\"NC-08\":true,\"NC-09\":true,\"NC-10\":true,\"NC-11\":true,\"NC-12\":true}")]
    public void Load_NormalisesStoredValues(string fields, string expectedJson)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, "{" + fields + "}");

        var settings = AppSettings.Load(SettingsFile);

        // The text between the first pair of quotes names the property to read by reflection, so
        // each row checks only that one property, serialised to JSON.
        var value = typeof(AppSettings).GetProperty(fields.Split('"')[1])!.GetValue(settings);
        Assert.Equal(expectedJson, JsonSerializer.Serialize(value));
    }

    [Fact]
    public void TryAddNextProfileId_FillsTheLowestGapUntilAllTwelve()
    {
        var settings = new AppSettings { ActiveProfileIds = ["NC-01", "NC-02", "NC-03", "NC-05"] };

        // With NC-04 missing between NC-03 and NC-05, the lowest gap is filled first and
        // ProfileCount rises to 5.
        Assert.True(settings.TryAddNextProfileId(out var added));
        Assert.Equal("NC-04", added);
        Assert.Equal(["NC-01", "NC-02", "NC-03", "NC-04", "NC-05"], settings.ActiveProfileIds);
        Assert.Equal(5, settings.ProfileCount);

        // The loop ends once all twelve catalog ids are active. After that, adding fails and the
        // out id is an empty string.
        while (settings.TryAddNextProfileId(out _)) { }
        Assert.Equal(AppSettings.AllProfileIds, settings.GetResolvedActiveProfileIds());
        Assert.False(settings.TryAddNextProfileId(out added));
        Assert.Equal("", added);
    }

    /// <summary>
    /// Rows: input is trimmed and upper-cased, and a null active list resolves to NC-01 through
    /// NC-06. Removing the only active id, an id that is not active, or a malformed one fails, and
    /// the list stays unchanged.
    /// </summary>
    [Theory]
    [InlineData("NC-01,NC-02,NC-03", " nc-02 ", null, "NC-01,NC-03")]
    [InlineData(null, "NC-06", null, "NC-01,NC-02,NC-03,NC-04,NC-05")]
    [InlineData("NC-03", "NC-03", "Cannot delete the last remaining screen.", "NC-03")]
    [InlineData("NC-03", "NC-04", "Profile NC-04 is not in the active list.", "NC-03")]
    [InlineData("NC-01,NC-02", "NC-2", "Invalid profile ID 'NC-2'.", "NC-01,NC-02")]
    public void TryRemoveProfileId_RemovesAnActiveSlotButNeverTheLast(
        string? active, string remove, string? expectedError, string expectedActive)
    {
        var settings = new AppSettings { ActiveProfileIds = active?.Split(',').ToList() };

        var removed = settings.TryRemoveProfileId(remove, out var error);

        Assert.Equal(expectedError is null, removed);
        Assert.Equal(expectedError, error);
        Assert.Equal(expectedActive.Split(','), settings.GetResolvedActiveProfileIds());
        // After a successful removal, ProfileCount matches the shortened list.
        if (removed)
            Assert.Equal(settings.ActiveProfileIds!.Count, settings.ProfileCount);
    }

    /// <summary>
    /// Only zero-padded catalog ids pass, so "NC-3" fails. Null input fails too, and the out id is
    /// then an empty string.
    /// </summary>
    [Theory]
    [InlineData(" nc-03 ", "NC-03")]
    [InlineData("NC-3", null)]
    [InlineData(null, null)]
    public void TryNormalizeProfileId_AcceptsOnlyCatalogIds(string? raw, string? expected)
    {
        Assert.Equal(expected is not null, AppSettings.TryNormalizeProfileId(raw, out var id));
        Assert.Equal(expected ?? "", id);
    }

    /// <summary>
    /// Worked rows: input is trimmed, the host is lower-cased and the port kept, a space becomes
    /// %20, and a bare host gains a trailing slash. Empty input has its own message. Plain http,
    /// and https with no host, share NotHttps.
    /// </summary>
    [Theory]
    [InlineData(" https://Play.Example:8443/a b ", "https://play.example:8443/a%20b", null)]
    [InlineData("https://play.example", "https://play.example/", null)]
    [InlineData("", null, "Enter a full HTTPS game URL.")]
    [InlineData("http://play.example/", null, NotHttps)]
    [InlineData("https://", null, NotHttps)]
    public void TryValidateHttpsUrl_AcceptsOnlyAbsoluteHttps(string raw, string? expectedUrl, string? expectedError)
    {
        Assert.Equal(expectedError is null, AppSettings.TryValidateHttpsUrl(raw, out var url, out var error));
        Assert.Equal(expectedUrl ?? "", url);
        Assert.Equal(expectedError, error);
    }
}
