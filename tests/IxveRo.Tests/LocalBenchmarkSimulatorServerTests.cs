using System.Net;
using System.Net.WebSockets;
using System.Text;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public sealed class LocalBenchmarkSimulatorServerTests : IDisposable
{
    private readonly LocalBenchmarkSimulatorServer _server = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public LocalBenchmarkSimulatorServerTests() => _server.Start();

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
    }

    private async Task<ClientWebSocket> Connect(string query)
    {
        var socket = new ClientWebSocket();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await socket.ConnectAsync(new Uri(_server.WebSocketBaseUrl + query), cts.Token);
        return socket;
    }

    private static async Task<string> Beat(ClientWebSocket socket, string json)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, cts.Token);
        var buffer = new byte[256];
        var result = await socket.ReceiveAsync(buffer, cts.Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    private SimulatorTelemetrySnapshot? Telemetry(string profile) =>
        _server.GetAllTelemetry().TryGetValue(profile, out var t) ? t : null;

    private static async Task Until(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task SimulatorPage_SendsHeartbeatsThatFillTheTelemetry()
    {
        using var browser = new HeadlessChromium(_server.GetSimulatorUrl("NC 01"));

        await Until(() => Telemetry("NC 01") is { HeartbeatCount: >= 2 }, 30);

        var t = Telemetry("NC 01")!;
        Assert.True(t.Connected);
        Assert.True(t.LastJsTickCount > 0);
        Assert.Equal("visible", t.LastVisibilityState);
        Assert.InRange(t.MaxHeartbeatGapMs, 500, 5000);
    }

    [Fact]
    public async Task Page_EncodesTheProfileForMarkupAndScript()
    {
        using var res = await _http.GetAsync(_server.GetSimulatorUrl("<b>'x"));
        var html = await res.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal("text/html; charset=utf-8", res.Content.Headers.ContentType!.ToString());
        Assert.Contains("<title>Benchmark Simulator — &lt;b&gt;&#39;x</title>", html);
        Assert.Contains("decodeURIComponent('%3Cb%3E%27x')", html);
        Assert.DoesNotContain("<b>", html);
        // /ws without an upgrade gets the page as well.
        Assert.Contains("decodeURIComponent('UNKNOWN')", await _http.GetStringAsync(_server.WebSocketBaseUrl.Replace("ws://", "http://")));
    }

    [Fact]
    public async Task Heartbeats_AreRecordedPerProfileAndBadOnesDropped()
    {
        using (var socket = await Connect("?profile=NC-01"))
        {
            Assert.Equal("{\"ack\":true}", await Beat(socket, "{\"jsTicks\":5,\"rafFrames\":9,\"webgl\":true,\"visibility\":\"visible\"}"));
            await Task.Delay(120);
            await Beat(socket, "{\"jsTicks\":6}");
            Assert.Equal("{\"ack\":true}", await Beat(socket, "not json"));
            await Beat(socket, "{\"jsTicks\":\"7\",\"rafFrames\":99}");

            var t = Telemetry("nc-01")!;
            Assert.Equal(("NC-01", true, 2, 6L, 0L, false, "unknown"),
                (t.ProfileName, t.Connected, t.HeartbeatCount, t.LastJsTickCount, t.LastRafFrameCount, t.WebGlActive, t.LastVisibilityState));
            Assert.InRange(t.MaxHeartbeatGapMs, 100, 5000);

            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        }
        await Until(() => Telemetry("NC-01") is { Connected: false }, 5);

        // A reconnect under another case keeps the entry; no profile goes to UNKNOWN.
        using (var again = await Connect("?profile=nc-01"))
            await Beat(again, "{\"jsTicks\":8}");
        using (var anonymous = await Connect(""))
            await Beat(anonymous, "{}");

        Assert.Equal((3, 8L), (Telemetry("NC-01")!.HeartbeatCount, Telemetry("NC-01")!.LastJsTickCount));
        Assert.Equal(1, Telemetry("UNKNOWN")!.HeartbeatCount);
        _server.ResetTelemetry();
        Assert.Empty(_server.GetAllTelemetry());
    }
}
