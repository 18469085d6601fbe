/*
 * Starts a fresh simulator server for each test and opens its page for one profile in headless
 * chromium. It then polls the server's telemetry until the page has sent heartbeats.
 */
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public sealed class LocalBenchmarkSimulatorServerTests : IDisposable
{
    private readonly LocalBenchmarkSimulatorServer _server = new();

    public LocalBenchmarkSimulatorServerTests() => _server.Start();

    public void Dispose()
    {
        _server.Dispose();
    }

    /// <summary>
    /// Null while the profile has reported nothing.
    /// </summary>
    private SimulatorTelemetrySnapshot? Telemetry(string profile) =>
        _server.GetAllTelemetry().TryGetValue(profile, out var t) ? t : null;

    /// <summary>
    /// Polls every 50 ms until the condition holds or the deadline passes, then asserts it, so a
    /// timeout fails the test.
    /// </summary>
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
}
