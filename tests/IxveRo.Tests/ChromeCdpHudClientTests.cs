/*
 * Runs the CDP HUD client against headless Chromium pages loaded from data URLs, and checks its
 * text parser without a browser. One class fixture keeps a browser on a fixed HUD page, and the
 * read-only tests share it through its debug port. Tests that reload or close a browser, or need
 * another page, start their own.
 */
using System.Diagnostics;
using System.Text.Json;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

/// <summary>
/// xUnit builds this once for the test class and disposes it after the last test, so the shared
/// browser must not be navigated.
/// </summary>
public sealed class HudPageFixture : IDisposable
{
    /// <summary>
    /// Each div gives one line of page text, and the first test expects the values parsed from
    /// these lines. For example, weight 1200 / 2000 is expected as 60 percent and HP 1,234 as 1234.
    /// </summary>
    public const string Html =
        "<div>Alice Lv. 85</div><div>Job: Knight | Job Lv 42</div>" +
        "<div>HP 1,234 / 5,678</div><div>SP 120 / 300</div>" +
        "<div>Base Exp 45.5%</div><div>Job Exp 12%</div><div>Weight 1200 / 2000</div>" +
        "<div>Coins: 12,345</div><div>Map: prontera · CH 2</div><div>AUTO ON (Farming)</div>" +
        "<div>Stat Points: 3</div><div>Skill Points: 1</div><div>Online</div>";

    public HeadlessChromium Browser { get; } = new(ChromeCdpHudClientTests.DataUrl(Html));

    public void Dispose() => Browser.Dispose();
}

public sealed class ChromeCdpHudClientTests : IClassFixture<HudPageFixture>
{
    private readonly HudPageFixture _hud;

    public ChromeCdpHudClientTests(HudPageFixture hud) => _hud = hud;

    /// <summary>
    /// Percent-encodes the whole HTML so that characters such as '#', '%' and the middle dot stay
    /// inside the URL.
    /// </summary>
    public static string DataUrl(string html) => "data:text/html;charset=utf-8," + Uri.EscapeDataString(html);

    [Fact]
    public async Task ReadHudSnapshot_ReadsEveryHudFieldFromThePageText_ForConcurrentReads()
    {
        using var client = new ChromeCdpHudClient();
        var port = _hud.Browser.DebugPort;
        // Three reads run at once on one client, and each must return the same full snapshot.
        var snaps = await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => client.ReadHudSnapshotAsync(port)));

        var s = snaps[0];
        Assert.True(s.Connected);
        Assert.True(s.HudDetected);
        Assert.Equal("dom-text", s.SourceKind);
        Assert.StartsWith("data:text/html", s.PageUrl);
        Assert.Equal(("Alice", 85, "Knight", 42), (s.CharacterName, s.Level, s.JobName, s.JobLevel));
        Assert.Equal((1234L, 5678L, 120L, 300L), (s.Hp, s.MaxHp, s.Sp, s.MaxSp));
        Assert.Equal((45.5, 12.0, 60), (s.BaseExpPercent, s.JobExpPercent, s.WeightPercent));
        // The page text says CH 2, but Ch 2 is expected, so the channel is not copied verbatim.
        Assert.Equal((12345L, "prontera", "Ch 2"), (s.Coins, s.MapName, s.Channel));
        Assert.Equal((true, "Farming", 3, 1), (s.AutoOn, s.AutoStateText, s.StatPoints, s.SkillPoints));
        Assert.False(s.IsDead);
        Assert.Null(s.DeathReason);
        Assert.True(s.GameOnline);
        // Gives each snapshot the first one's timestamp, so record equality compares every field
        // except the sampling time.
        Assert.All(snaps, other => Assert.Equal(s, other with { SampledUtc = s.SampledUtc }));
    }

    [Fact]
    public async Task InspectHudStructure_ReturnsJsonWithThePageLinesAndMatches()
    {
        using var client = new ChromeCdpHudClient();
        // Null is the failure answer (see the unreachable-port test), hence the null-forgiving
        // parse.
        var json = await client.InspectHudStructureJsonAsync(_hud.Browser.DebugPort);

        using var doc = JsonDocument.Parse(json!);
        var root = doc.RootElement;
        Assert.Contains("Map: prontera · CH 2", root.GetProperty("lines").EnumerateArray().Select(l => l.GetString()));
        Assert.Equal("HP 1,234 / 5,678", root.GetProperty("matches").GetProperty("hp").GetString());
        Assert.True(root.GetProperty("snapshot").GetProperty("hudDetected").GetBoolean());
        Assert.Equal("page", root.GetProperty("targets")[0].GetProperty("type").GetString());
    }

    [Fact]
    public async Task TriggerMemoryPressureTrim_IsAcceptedByThePage()
    {
        using var client = new ChromeCdpHudClient();
        Assert.True(await client.TriggerMemoryPressureTrimAsync(_hud.Browser.DebugPort));
    }

    [Fact]
    public async Task ReadHudSnapshot_PageWithoutHud_IsConnectedWithNoValues()
    {
        using var browser = new HeadlessChromium(DataUrl("<h1>Welcome</h1><p>Please choose a server to play.</p>"));
        using var client = new ChromeCdpHudClient();
        var s = await client.ReadHudSnapshotAsync(browser.DebugPort);

        Assert.True(s.Connected);
        Assert.False(s.HudDetected);
        Assert.False(s.IsDead);
        Assert.Equal("dom-text", s.SourceKind);
        // Connected stays true, while each parsed field, GameOnline included, is null rather than
        // false or zero.
        Assert.All(new object?[] { s.CharacterName, s.Level, s.Hp, s.MaxHp, s.Sp, s.MaxSp, s.DeathReason, s.JobName, s.JobLevel,
            s.BaseExpPercent, s.JobExpPercent, s.WeightPercent, s.Coins, s.MapName, s.Channel, s.AutoOn, s.AutoStateText,
            s.StatPoints, s.SkillPoints, s.GameOnline }, Assert.Null);
    }

    [Fact]
    public async Task ReloadPage_ReloadsTheGamePage_AndNavigatesBackWhenThePageLeftTheGame()
    {
        var gameUrl = DataUrl(HudPageFixture.Html);
        using var browser = new HeadlessChromium(gameUrl);
        using var client = new ChromeCdpHudClient();
        // The time origin changes with each new document, so comparing it later shows that the
        // page really reloaded.
        var firstLoad = (await browser.EvaluateAsync("performance.timeOrigin")).GetDouble();

        Assert.Equal((true, null), await client.ReloadPageAsync(browser.DebugPort, gameUrl));
        // Invariant formatting writes the number with a dot, which keeps it a valid JavaScript
        // literal under any machine culture.
        Assert.True(await WaitForAsync(browser, $"performance.timeOrigin !== {firstLoad.ToString(System.Globalization.CultureInfo.InvariantCulture)}"));

        var otherUrl = DataUrl("<p>Another page</p>");
        // Given a URL the page isn't showing, the client navigates there instead of reloading the
        // current document.
        Assert.Equal((true, null), await client.ReloadPageAsync(browser.DebugPort, otherUrl));
        Assert.True(await WaitForAsync(browser, $"location.href === {JsonSerializer.Serialize(otherUrl)}"));
    }

    [Fact]
    public async Task UnreachablePort_GivesFailuresWithoutThrowing()
    {
        var deadPort = HeadlessChromium.FreePort();
        using var client = new ChromeCdpHudClient();

        var (ok, error) = await client.ReloadPageAsync(0, "https://game.example/");
        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(error));
        Assert.False((await client.ReloadPageAsync(deadPort, "https://game.example/")).Ok);

        var sw = Stopwatch.StartNew();
        var s = await client.ReadHudSnapshotAsync(deadPort);
        // On a port with no listener, the read must give up well within 2.5 seconds.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(2.5));
        Assert.False(s.Connected);
        Assert.Equal("none", s.SourceKind);
        Assert.Null(await client.InspectHudStructureJsonAsync(deadPort));
        Assert.False(await ChromeCdpHudClient.TryCloseBrowserGracefullyAsync(deadPort));
    }

    [Fact]
    public async Task TryCloseBrowserGracefully_EndsTheBrowser()
    {
        using var browser = new HeadlessChromium(DataUrl("<p>x</p>"));
        Assert.True(await ChromeCdpHudClient.TryCloseBrowserGracefullyAsync(browser.DebugPort));

        // Waits up to about five seconds (50 polls, 100 ms apart) for the process to exit.
        for (var i = 0; i < 50 && !browser.HasExited; i++)
            await Task.Delay(100);
        Assert.True(browser.HasExited);
    }

    /// <summary>
    /// The rows cover these rules: HP 0 counts as death, and a death message counts even with HP
    /// left. The name line and the job line each give their own level, and a Job Exp line leaves
    /// base exp unset. The text after the dash becomes the auto state, and a percent weight is
    /// taken as is. A disconnect line sets GameOnline false, and a map with no channel leaves
    /// Channel null.
    /// </summary>
    [Theory]
    [InlineData("HP 0 / 5,000\nSP 10/20", "IsDead=True;DeathReason=HP 0;HudDetected=True")]
    [InlineData("You have died. Killed by Orc Warrior\nHP 3 / 100", "IsDead=True;DeathReason=You have died. Killed by Orc Warrior;HudDetected=False")]
    [InlineData("Job: Knight Lv 40\nAlice Lv 85", "Level=85;JobLevel=40;JobName=Knight;CharacterName=Alice")]
    [InlineData("Job Exp 12%\nAUTO: ปิด", "BaseExpPercent=;JobExpPercent=12;AutoOn=False")]
    [InlineData("AUTO เปิด - กำลังล่า\nWeight 91%", "AutoOn=True;AutoStateText=กำลังล่า;WeightPercent=91")]
    [InlineData("Disconnected from server\nMap: geffen", "GameOnline=False;MapName=geffen;Channel=;HudDetected=False")]
    public void ParseHudText_AppliesThePatternRules(string text, string expected)
    {
        var s = ChromeCdpHudClient.ParseHudText(text, null, DateTime.UtcNow);
        // Takes only the names from the expected string and prints each property by reflection, so
        // null prints as an empty value and booleans as True or False.
        var actual = string.Join(";", expected.Split(';').Select(p => p.Split('=')[0])
            .Select(f => $"{f}={typeof(GameHudSnapshot).GetProperty(f)!.GetValue(s)}"));
        Assert.Equal(expected, actual);
    }

    private static async Task<bool> WaitForAsync(HeadlessChromium browser, string condition)
    {
        // Returns false after about five seconds instead of throwing, so the caller's Assert.True
        // reports the timeout.
        for (var i = 0; i < 50; i++)
        {
            try
            {
                if ((await browser.EvaluateAsync(condition)).ValueKind == JsonValueKind.True)
                    return true;
            }
            catch (KeyNotFoundException)
            {
                // The page is between two documents.
            }
            await Task.Delay(100);
        }
        return false;
    }
}
