/*
 * Tests TelegramNotifierService against an in-process HttpMessageHandler that records each
 * request's URI and JSON body and answers with a status and body set by the test. Each test
 * creates services that keep their settings in a file under a fresh temporary directory, which
 * Dispose deletes. The tests check config validation, persistence between instances, how a test
 * message's reply is handled, and which event notifications reach the handler. Every service
 * created in one test shares the one handler, so its request queue counts the sends of all of
 * them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public sealed class TelegramNotifierServiceTests : IDisposable
{
    private const string Token = "123456:ABCDEFGHIJ_klmnop-qrs";
    private readonly string _dir = Directory.CreateTempSubdirectory("ixvero-telegram-").FullName;
    private readonly AnsweringHandler _handler = new();
    private string ConfigFile => Path.Combine(_dir, "data", "telegram-settings.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Answers in process with the status and body set by the test, and records every request.</summary>
    private sealed class AnsweringHandler : HttpMessageHandler
    {
        public ConcurrentQueue<(Uri Uri, JsonElement Body)> Requests { get; } = new();
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public string? Body { get; set; } = "{\"ok\":true,\"result\":{}}";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The request content is parsed as JSON, so a body that isn't JSON throws here rather
            // than being recorded.
            Requests.Enqueue((request.RequestUri!, JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct)).RootElement));
            return new HttpResponseMessage(Status) { Content = new StringContent(Body, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Every instance reads and writes the same ConfigFile, which is how a second instance can see
    /// settings that a first one saved.
    /// </summary>
    private TelegramNotifierService Create() => new(ConfigFile, new HttpClient(_handler));

    [Fact]
    public async Task SendTestMessage_PostsToTheBotWithTheSavedChat()
    {
        // The first instance saves enabled settings with WeightHigh off and is then disposed. The
        // second must load them from the file, because the later status check expects Configured
        // and WeightHigh false.
        using (var setup = Create())
            Assert.True(setup.UpdateConfig(new(true, Token, "-100123", new TelegramEventsConfig(WeightHigh: false))).Success);
        using var service = Create();
        // Blank token, chat and events keep the saved ones.
        Assert.True(service.UpdateConfig(new(false, " ", null, null)).Success);

        var (success, error) = await service.SendTestMessageAsync();

        Assert.True(success, error);
        var (uri, body) = Assert.Single(_handler.Requests);
        Assert.Equal($"https://api.telegram.org/bot{Token}/sendMessage", uri.AbsoluteUri);
        Assert.Equal("-100123", body.GetProperty("chat_id").GetString());
        var status = service.GetPublicStatus();
        // Enabled is false because the update's false flag still applies, yet the test message was
        // sent anyway.
        Assert.Equal((false, true, false, 0, null),
            (status.Enabled, status.Configured, status.Events.WeightHigh, status.PendingCount, status.LastError));
        Assert.NotNull(status.LastSentAtUtc);
    }

    [Theory]
    [InlineData(true, Token, "42", null)]
    [InlineData(false, "", "", null)]
    [InlineData(false, "1234:ABCDEFGHIJ_klmnop-qrs", "", "Invalid Telegram Bot Token format.")]
    [InlineData(false, Token, "12a", "Invalid Telegram Chat ID format.")]
    [InlineData(true, Token, "", "Bot Token and Chat ID are required before enabling Telegram alerts.")]
    public void UpdateConfig_ValidatesTokenChatAndEnabling(bool enabled, string token, string chat, string? expectedError)
    {
        using var service = Create();

        var (success, error, status) = service.UpdateConfig(new(enabled, token, chat, null));

        Assert.Equal(expectedError, error);
        Assert.Equal(expectedError is null, success);
        // The settings file is written only when the update succeeds, so failed validation leaves
        // nothing on disk.
        Assert.Equal(success, File.Exists(ConfigFile));
        Assert.Equal(success && enabled, service.GetPublicStatus().Enabled);
        if (success) Assert.Equal(status, service.GetPublicStatus());
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}", "Telegram HTTP 500")]
    [InlineData(HttpStatusCode.OK, "{\"ok\":false}", "Telegram API did not confirm delivery.")]
    [InlineData(HttpStatusCode.OK, "<html>", "Unable to connect to Telegram API.")]
    public async Task SendTestMessage_ReportsTheApiFailure(HttpStatusCode status, string? body, string expected)
    {
        using var service = Create();
        service.UpdateConfig(new(false, Token, "42", null));
        (_handler.Status, _handler.Body) = (status, body);

        var (success, error) = await service.SendTestMessageAsync();

        var after = service.GetPublicStatus();
        // Each failure comes back both as the call's error and as LastError, with no send time
        // recorded and nothing left pending.
        Assert.Equal((false, expected), (success, error));
        Assert.Equal((expected, 0, (DateTime?)null), (after.LastError, after.PendingCount, after.LastSentAtUtc));
    }

    [Theory]
    [InlineData("processFailed")]
    [InlineData("navigationError")]
    [InlineData("unexpectedClose")]
    [InlineData("characterDead")]
    [InlineData("autoStopped")]
    [InlineData("weightHigh")]
    [InlineData("gameDisconnected")]
    public async Task NotifyEvent_SendsOnlyTheEventsSwitchedOn(string kind)
    {
        // Builds JSON with only this event switched off, upper-casing the first letter to match
        // the property name. For weightHigh this gives {"WeightHigh":false}.
        var events = JsonSerializer.Deserialize<TelegramEventsConfig>($"{{\"{char.ToUpperInvariant(kind[0])}{kind[1..]}\":false}}")!;
        using var service = Create();
        service.UpdateConfig(new(true, Token, "42", events));
        // Picks an event that stays switched on, so exactly one notification should go out.
        var other = kind == "processFailed" ? "weightHigh" : "processFailed";

        service.NotifyEvent(kind, "NC-01", "off", "switched off");
        service.NotifyEvent("unknownKind", "NC-01", "off", "unknown");
        // The expected text shows the name trimmed, with CR and LF each turned into a space, and
        // the 130-character reason cut to 120.
        service.NotifyEvent(other, "NC-02", " Farm\r\ntwo ", new string('r', 130));
        // Sends run one at a time in order, so once this one is through the earlier ones are too.
        await service.SendTestMessageAsync();

        var sent = _handler.Requests.Select(r => r.Body.GetProperty("text").GetString()!).ToList();
        // Two requests are expected: the switched-on event and the test message. The switched-off
        // kind and the unknown kind send nothing.
        Assert.Equal(2, sent.Count);
        Assert.EndsWith($" · NC-02 (Farm  two)\n{new string('r', 120)}\nกรุณาตรวจสอบหน้าต่างเกม", sent[0]);
    }

    [Fact]
    public async Task NotifyEvent_SendsNothingWhileAlertsAreOff()
    {
        using var service = Create();
        // With no token or chat saved, the test message fails before any request is made.
        Assert.Equal((false, "Telegram Bot Token and Chat ID are not configured."), await service.SendTestMessageAsync());
        service.UpdateConfig(new(false, Token, "42", null));

        service.NotifyEvent("processFailed", "NC-01", "name", "reason");
        await service.SendTestMessageAsync();

        // The only request is the test message, since alerts stay disabled when the event is
        // raised.
        Assert.Single(_handler.Requests);
    }
}
