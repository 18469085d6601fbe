using System.IO;
using System.Text.Json;
using IxveRo.Manager.Configuration;
using IxveRo.Manager.Game;

namespace IxveRo.Manager.Services;

/// <summary>
/// Last known map and channel per profile, kept in memory and saved to a JSON file. Observe and
/// GetLocation run under the controller's lock, so they never touch the disk: a change schedules
/// one save on the thread pool, which writes whatever is current a second later.
/// </summary>
public sealed class LocationTrackerService
{
    private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1);

    private readonly string _filePath;
    private readonly object _sync = new();
    // Held across a whole save, so saves are written one at a time and in the order they read.
    private readonly object _fileSync = new();
    private readonly Dictionary<string, SavedLocationRecord> _locations = new(StringComparer.OrdinalIgnoreCase);
    private bool _saveScheduled;

    public LocationTrackerService(string? filePathOverride = null)
    {
        _filePath = filePathOverride ?? AppSettings.WindowLocationsPath;
        LoadSafe();
    }

    /// <summary>
    /// Snapshots without a map are ignored, so a loading screen or a lost connection keeps the
    /// last location. Only a new map or channel is saved.
    /// </summary>
    public void Observe(string profileId, GameHudSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(profileId) || string.IsNullOrWhiteSpace(snapshot.MapName))
            return;
        var map = snapshot.MapName.Trim();
        var channel = string.IsNullOrWhiteSpace(snapshot.Channel) ? null : snapshot.Channel.Trim();
        lock (_sync)
        {
            if (_locations.TryGetValue(profileId, out var current) && current.MapName == map && current.Channel == channel)
                return;
            _locations[profileId] = new SavedLocationRecord(map, channel, snapshot.SampledUtc);
            if (_saveScheduled)
                return;
            _saveScheduled = true;
        }

        _ = Task.Run(SaveAfterDelayAsync);
    }

    public SavedLocationRecord? GetLocation(string profileId)
    {
        lock (_sync) return _locations.TryGetValue(profileId, out var location) ? location : null;
    }

    private async Task SaveAfterDelayAsync()
    {
        await Task.Delay(SaveDelay).ConfigureAwait(false);
        lock (_fileSync)
        {
            string payload;
            lock (_sync)
            {
                _saveScheduled = false;
                payload = JsonSerializer.Serialize(_locations, new JsonSerializerOptions { WriteIndented = true });
            }

            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                var temp = _filePath + ".tmp";
                File.WriteAllText(temp, payload);
                File.Move(temp, _filePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The locations stay in memory; the next change tries again.
            }
        }
    }

    /// <summary>Runs from the constructor. A missing or unreadable file starts empty; entries without a map are dropped.</summary>
    private void LoadSafe()
    {
        try
        {
            if (!File.Exists(_filePath))
                return;
            var stored = JsonSerializer.Deserialize<Dictionary<string, SavedLocationRecord>>(File.ReadAllText(_filePath));
            if (stored is null)
                return;
            foreach (var (profileId, location) in stored)
            {
                if (location is not null && !string.IsNullOrWhiteSpace(location.MapName))
                    _locations[profileId] = location;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Starts empty; the next change rewrites the file.
        }
    }
}
