/*
 * Checks that LocationTrackerService keeps each profile's last known map and channel from HUD
 * snapshots and writes them to a JSON file that a fresh instance reads back. Saving finishes in
 * the background, so LoadedWhenSavedAsync keeps opening new instances until the expected map
 * appears. Each test uses its own temporary folder, which Dispose removes.
 */
using IxveRo.Manager.Game;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public sealed class LocationTrackerServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ixvero-locations-" + Guid.NewGuid().ToString("N"));
    private string FilePath => Path.Combine(_dir, "window-locations.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Only the map and channel vary between snapshots; the second flag is true only when a map is
    /// given.
    /// </summary>
    private static GameHudSnapshot Hud(string? map, string? channel) =>
        new(true, map is not null, "Alice", 85, 100, 100, 10, 10, false, null, "https://game.example/", "dom-text",
            DateTime.UtcNow, MapName: map, Channel: channel);

    private async Task<SavedLocationRecord?> LoadedWhenSavedAsync(string profileId, string map)
    {
        // Up to 50 tries 100 ms apart, about 5 s in all. It returns null on timeout, so the
        // assertion fails instead of the test hanging.
        for (var i = 0; i < 50; i++)
        {
            var loaded = new LocationTrackerService(FilePath).GetLocation(profileId);
            if (loaded?.MapName == map)
                return loaded;
            await Task.Delay(100);
        }
        return null;
    }

    [Fact]
    public async Task Observe_KeepsTheLastMapAndChannel_AcrossSnapshotsWithoutMapAndNewInstances()
    {
        var tracker = new LocationTrackerService(FilePath);
        tracker.Observe("NC-01", Hud("prontera", "Ch 2"));
        // A snapshot without a map leaves the saved map and channel in place.
        tracker.Observe("NC-01", Hud(null, null));
        // A whitespace-only map counts as no map, so NC-02 never gets a record.
        tracker.Observe("NC-02", Hud("  ", "Ch 1"));

        Assert.Equal(("prontera", "Ch 2"), (tracker.GetLocation("NC-01")!.MapName, tracker.GetLocation("NC-01")!.Channel));
        Assert.Null(tracker.GetLocation("NC-02"));
        var loaded = await LoadedWhenSavedAsync("NC-01", "prontera");
        Assert.Equal("Ch 2", loaded?.Channel);

        // A later change is saved again after the first save went out.
        tracker.Observe("NC-01", Hud("geffen", null));
        var changed = await LoadedWhenSavedAsync("NC-01", "geffen");
        Assert.NotNull(changed);
        Assert.Null(changed.Channel);
    }

    [Fact]
    public async Task UnreadableFile_StartsEmpty_AndIsReplacedOnTheNextChange()
    {
        Directory.CreateDirectory(_dir);
        // A file that cannot be parsed is ignored on load and overwritten by the next save.
        await File.WriteAllTextAsync(FilePath, "{ not json");

        var tracker = new LocationTrackerService(FilePath);
        Assert.Null(tracker.GetLocation("NC-01"));

        tracker.Observe("NC-01", Hud("payon", "Ch 3"));
        Assert.Equal("Ch 3", (await LoadedWhenSavedAsync("NC-01", "payon"))?.Channel);
    }
}
