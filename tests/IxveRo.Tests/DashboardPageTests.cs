/*
 * Serves the real wwwroot pages through LocalWebServer, backed by the fake controller. The token
 * handshake is checked over plain HTTP. The rendered pages are checked in headless Chromium by
 * clicking buttons and waiting for the calls the fake records. The last test loads the Thai
 * localization file directly.
 */
using System.Net;
using IxveRo.Manager.Game;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

/// <summary>
/// The dashboard and quick-switcher pages from wwwroot, served by LocalWebServer with the session
/// token enforced, and th-TH.json as LocalizationService reads it.
/// </summary>
public sealed class DashboardPageTests
{
    private static readonly string WebRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");

    /// <summary>
    /// There are two cards: NC-01 is open with a HUD, so its card shows Hero Lv.99, and NC-02 is
    /// closed. This lets the switch button take both its focus path and its open path.
    /// </summary>
    private static FakeGameWindowController Controller()
    {
        var fake = new FakeGameWindowController();
        fake.Cards.Add(new ProfileCardDto("NC-01", 1, "บัญชีหลัก 01", "Running", "Chrome window ready", "—", "ok", "opened", true, "3.1%", "850 MB",
            AlertSequence: 4, Hud: new GameHudDto(true, false, true, "Hero", 99, 500, 900, 50, 80, false, null, "text", MapName: "prontera"),
            LastLocation: new SavedLocationRecord("prontera", "2", DateTime.UtcNow)));
        fake.Cards.Add(new ProfileCardDto("NC-02", 2, "จอที่ 02", "Closed", "Closed", "—", "—", "—", false, "—", "—"));
        return fake;
    }

    [Fact]
    public async Task PagesCarryTheTokenAndApiNeedsIt()
    {
        await using var server = new LocalWebServer(Controller(), 0, WebRoot, true);
        await server.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(server.DashboardUrl) };

        foreach (var page in new[] { "/", "/quick-switch" })
        {
            var html = await http.GetStringAsync(page);
            // On both pages, the served HTML must have the placeholder replaced by this server's
            // token.
            Assert.Contains($"const TOKEN = \"{server.SessionToken}\";", html);
            Assert.DoesNotContain("__SESSION_TOKEN__", html);
        }

        // Without the X-IxveRo-Token header the API answers 403; with the header it answers 200.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/profiles")).StatusCode);
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/profiles");
        request.Headers.Add("X-IxveRo-Token", server.SessionToken);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(request)).StatusCode);
    }

    /// <summary>
    /// On the quick-switch page, the same switch button focuses an open profile (NC-01) but opens a
    /// closed one (NC-02).
    /// </summary>
    [Theory]
    [InlineData("", "[data-id='NC-02'][data-act='open']", "Open:NC-02")]
    [InlineData("quick-switch", "[data-id='NC-01'][data-act='switch']", "Focus:NC-01")]
    [InlineData("quick-switch", "[data-id='NC-02'][data-act='switch']", "Open:NC-02")]
    public async Task PageDrawsCardsAndButtonReachesController(string page, string selector, string expectedCall)
    {
        var fake = Controller();
        await using var server = new LocalWebServer(fake, 0, WebRoot, true);
        await server.StartAsync();
        using var chromium = new HeadlessChromium(server.DashboardUrl + page);

        var drawn = "";
        // Waits up to 100 polls of 150 ms, about 15 seconds, for the HUD text to appear. That text
        // shows the cards have been fetched and drawn.
        for (var i = 0; i < 100 && !drawn.Contains("Hero Lv.99"); i++)
        {
            await Task.Delay(150);
            var value = await chromium.EvaluateAsync("document.querySelectorAll('[data-card]').length + ' ' + document.body.innerText");
            drawn = value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString()! : "";
        }
        // The count of [data-card] elements leads the string, so '2 ' means both cards were drawn.
        Assert.StartsWith("2 ", drawn);
        Assert.Contains("Hero Lv.99", drawn);

        await chromium.EvaluateAsync($"document.querySelector(\"{selector}\").click()");
        await WaitForCallAsync(fake, expectedCall);
    }

    [Fact]
    public async Task CardToggleSurvivesALaterSettingsSave()
    {
        var fake = Controller();
        await using var server = new LocalWebServer(fake, 0, WebRoot, true);
        await server.StartAsync();
        using var chromium = new HeadlessChromium(server.DashboardUrl);
        const string cell = "[data-map='profileHealthAlerts'][data-id='NC-02']", toggle = "[data-id='NC-01'][data-tg='alert']";
        // Waits until both the settings cell and the card toggle are in the page before clicking
        // either.
        for (var i = 0; i < 100 && (await chromium.EvaluateAsync($"!!document.querySelector(\"{cell}\") && !!document.querySelector(\"{toggle}\")")).ValueKind != System.Text.Json.JsonValueKind.True; i++)
            await Task.Delay(150);

        await chromium.EvaluateAsync($"document.querySelector(\"{toggle}\").click()");
        // The fake records the new value, so False shows that the toggle turned NC-01's alert off.
        await WaitForCallAsync(fake, "HealthAlert:NC-01:False");
        await chromium.EvaluateAsync($"document.querySelector(\"{cell}\").click(); document.querySelector('#setSave').click()");
        // Only the edited cell is sent: the settings table still shows NC-01 as on, and sending it would undo the toggle.
        await WaitForCallAsync(fake, "UpdateSettings:NC-02=False");
    }

    private static async Task WaitForCallAsync(FakeGameWindowController fake, string expectedCall)
    {
        // Polls for about five seconds, because page clicks reach the controller only through an
        // HTTP request.
        for (var i = 0; i < 50 && !Calls(fake).Contains(expectedCall); i++)
            await Task.Delay(100);
        Assert.Contains(expectedCall, Calls(fake));
    }

    private static string[] Calls(FakeGameWindowController fake)
    {
        // Takes the same lock the fake holds while appending, since server requests may be adding
        // calls at the same time.
        lock (fake.Calls) return fake.Calls.ToArray();
    }

    [Fact]
    public void ThaiFileHasEveryKeyWithoutFallback()
    {
        var l = LocalizationService.LoadFromDirectory(Path.Combine(WebRoot, "i18n"));
        var url = "http://127.0.0.1:65535/";

        Assert.Contains("boom", l.Format("errors.startupFailed", ("detail", "boom")));
        Assert.Contains(url, l.Format("tray.openDashboard", ("url", url)));
        // The URL uses the loopback address with the highest port, and the tooltip containing it
        // must still fit in 63 characters.
        var tooltip = l.Format("tray.tooltip", ("url", url));
        Assert.Contains(url, tooltip);
        Assert.True(tooltip.Length <= 63, tooltip);
        // Each raw status prefix must be replaced by its translation, with the detail kept at the
        // end and no untranslated key showing.
        foreach (var prefix in new[] { "Navigation error: ", "ProcessFailed: ", "Error: " })
        {
            var text = l.TranslateDetailStatus(prefix + "x");
            Assert.EndsWith("x", text);
            Assert.DoesNotContain("detailStatus.", text);
            Assert.DoesNotContain(prefix, text);
        }
    }
}
