using System.IO;
using System.Text.Json;

namespace IxveRo.Manager.Configuration;

/// <summary>
/// Persisted application settings. The file is JSON, normalised on load, and
/// falls back to defaults on corruption so the app always boots into a
/// known-safe state.
/// </summary>
public sealed partial class AppSettings
{
    /// <summary>
    /// Canonical identifiers for the initial 6 profiles; the full supported
    /// set is <see cref="AllProfileIds"/>.
    /// </summary>
    public static readonly string[] CanonicalProfileIds = new[]
    {
        "NC-01", "NC-02", "NC-03", "NC-04", "NC-05", "NC-06",
    };

    /// <summary>Full supported ID catalog (initial 6 + optional 7..12).</summary>
    public static readonly string[] AllProfileIds = new[]
    {
        "NC-01", "NC-02", "NC-03", "NC-04", "NC-05", "NC-06",
        "NC-07", "NC-08", "NC-09", "NC-10", "NC-11", "NC-12",
    };

    public const string DefaultGameUrl = "https://play.ixvero.app/";
    public const int DefaultStaggerDelayMs = 800;
    public const int MinStaggerDelayMs = 200;
    public const int MaxStaggerDelayMs = 10_000;
    public const int DefaultSampleIntervalSeconds = 2;
    public const int MinSampleIntervalSeconds = 2;
    public const int MaxSampleIntervalSeconds = 10;
    public const int MaxDisplayNameLength = 40;
    /// <summary>
    /// Floor for the legacy ProfileCount only. An explicit ActiveProfileIds list can hold as few as
    /// one slot.
    /// </summary>
    public const int MinProfileCount = 6;
    public const int MaxProfileCount = 12;
    public const int DefaultProfileCount = 6;
    public const int DefaultWeightAlertThresholdPercent = 90;

    /// <summary>
    /// Must be a full absolute HTTPS URL; invalid values fall back to
    /// <see cref="DefaultGameUrl"/> on normalise.
    /// </summary>
    public string GameUrl { get; set; } = DefaultGameUrl;

    public int StaggerDelayMs { get; set; } = DefaultStaggerDelayMs;
    public int SampleIntervalSeconds { get; set; } = DefaultSampleIntervalSeconds;

    /// <summary>
    /// Normalize clamps this to 1..3.
    /// </summary>
    public int GridColumns { get; set; } = 2;
    /// <summary>Named window-size preset; one of <see cref="ValidWindowSizePresets"/>.</summary>
    public string WindowSizePreset { get; set; } = "tile-3x2";

    /// <summary>`custom` or `default`.</summary>
    public string SoundMode { get; set; } = "default";

    /// <summary>`chrome` (default) or `webview2`.</summary>
    public string BrowserEngine { get; set; } = "chrome";

    /// <summary>When true, Chrome windows are never closed on exit (default true for safety).</summary>
    public bool KeepChromeWindowsOnExit { get; set; } = true;

    /// <summary>How slot rest is applied.</summary>
    public string ScreenRestMode { get; set; } = "hide-render";

    /// <summary>How the slot window is treated while resting.</summary>
    public string ScreenRestWindowBehavior { get; set; } = "keep";

    /// <summary>Whether audio is muted while a slot rests.</summary>
    public bool MuteOnScreenRest { get; set; } = true;

    /// <summary>Whether a low-memory hint is applied while a slot rests.</summary>
    public bool LowMemoryHintOnRest { get; set; } = true;

    /// <summary>Whether a curtain window is shown for resting slots.</summary>
    public bool ShowRestCurtainWindow { get; set; } = true;

    /// <summary>When true, resting slots apply Windows EcoQoS (high efficiency mode).</summary>
    public bool EnableWindowsEcoQosOnRest { get; set; } = true;

    /// <summary>When true, the quick switcher opens automatically.</summary>
    public bool AutoOpenQuickSwitcher { get; set; } = false;

    /// <summary>
    /// Equals the length of ActiveProfileIds whenever that list is set. It is clamped to 6..12 only
    /// when the list is null or empty.
    /// </summary>
    public int ProfileCount { get; set; } = DefaultProfileCount;

    /// <summary>
    /// When non-null, explicit active-slot list (stable NC-XX IDs, sorted by canonical slot order).
    /// When null, falls back to legacy <see cref="ProfileCount"/> (first N of canonical order).
    /// </summary>
    public List<string>? ActiveProfileIds { get; set; } = null;

    /// <summary>Enables the in-game HUD monitor for every active slot.</summary>
    public bool EnableGameHudMonitor { get; set; } = true;

    /// <summary>When true, a character death wakes that slot.</summary>
    public bool AutoWakeOnCharacterDeath { get; set; } = true;

    /// <summary>Groups every IxveRo browser child process under one visible taskbar/Alt+Tab entry.</summary>
    public bool EnableTaskbarGrouping { get; set; } = true;

    /// <summary>Weight alert threshold in percent, normalised to 50..100.</summary>
    public int WeightAlertThresholdPercent { get; set; } = DefaultWeightAlertThresholdPercent;

    /// <summary>
    /// Per-slot user-facing display names keyed by the canonical NC-XX id.
    /// Sanitised on normalise; missing or blank entries fall back to the
    /// built-in numbered label ("บัญชีหลัก 01" / "จอที่ 02"...).
    /// </summary>
    public Dictionary<string, string> ProfileDisplayNames { get; set; } = CreateDefaultDisplayNames();

    /// <summary>Per-slot flag: raise an alert when this slot is unhealthy.</summary>
    public Dictionary<string, bool> ProfileHealthAlerts { get; set; } = CreateDefaultHealthAlerts();

    /// <summary>Per-slot flag: rest this slot automatically.</summary>
    public Dictionary<string, bool> ProfileAutoRest { get; set; } = CreateDefaultAutoRest();

    /// <summary>Per-slot flag: raise the player-death Telegram alert for this slot.</summary>
    public Dictionary<string, bool> ProfileDeathAlerts { get; set; } = CreateDefaultDeathAlerts();

    /// <summary>Allowed auto-rest minutes (`0` = off).</summary>
    public static readonly int[] ValidAutoRestMinutes = { 0, 1, 3, 5 };

    /// <summary>
    /// Zero (off) by default. Any value outside ValidAutoRestMinutes, such as 2, normalises back to
    /// 0.
    /// </summary>
    public int AutoRestMinutes { get; set; }

    /// <summary>Rest CPU cap in basis points; normalised to <see cref="ValidRestCpuCapBasisPoints"/>.</summary>
    public int RestCpuCapBasisPoints { get; set; } = DefaultRestCpuCapBasisPoints;

    public const int DefaultRestCpuCapBasisPoints = 0;

    public static readonly int[] ValidRestCpuCapBasisPoints = { 0, 50, 100, 200, 300, 500 };

    /// <summary>Safe/Eco mode; when true all experimental optimization flags stay off.</summary>
    public bool SafeMode { get; set; } = true;

    public bool SafeEcoModeEnabled { get; set; }

    /// <summary>Experimental optimizations; forced off on normalise.</summary>
    public bool ExperimentalOptimizationsEnabled { get; set; } = false;

    public static readonly string[] ValidWindowSizePresets =
    {
        "tile-3x2",
        "1280x720",
        "960x540",
        "1600x900",
        "keep",
    };

    public static readonly string[] ValidScreenRestModes = { "hide-render", "compact-visible" };

    public static readonly string[] ValidScreenRestWindowBehaviors =
    {
        "keep", "eco-960-1600", "compact-960x540", "mini-480x270",
    };

    public static readonly string[] ValidBrowserEngines = { "chrome", "webview2" };

    // ---------------------------------------------------------------------
    // Directory accessors
    // ---------------------------------------------------------------------

    public static string DataDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DrameNex");

    public static string ConfigPath => Path.Combine(DataDirectory, "settings.json");
    public static string BenchmarksDirectory => Path.Combine(DataDirectory, "benchmarks");
    public static string ChromeProfilesDirectory => Path.Combine(DataDirectory, "ChromeProfiles");
    public static string ControllerProfileDirectory => Path.Combine(DataDirectory, "controller-profile");
    public static string SwitcherProfileDirectory => Path.Combine(DataDirectory, "switcher-profile");
    public static string WindowLocationsPath => Path.Combine(DataDirectory, "window-locations.json");
    public static string ActiveServerInfoPath => Path.Combine(DataDirectory, "active-server.txt");

    // ---------------------------------------------------------------------
    // Default factories
    // ---------------------------------------------------------------------

    public static Dictionary<string, string> CreateDefaultDisplayNames()
    {
        // The current language is read on each call, so Normalize gets labels for whichever
        // language is active when it runs.
        var loc = Services.LocalizationService.Current;
        // Case-insensitive, so "nc-01" finds the same entry. Every per-slot map uses this same
        // comparer.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < AllProfileIds.Length; i++)
        {
            var id = AllProfileIds[i];
            // Index 0 gets its own label. The rest are numbered from 1 and zero-padded, so index 4
            // gives "จอที่ 05".
            string fallback = i == 0
                ? "บัญชีหลัก 01"
                : $"จอที่ {i + 1:00}";
            // The key is "defaultProfileNames." plus the id, and the Thai text is passed as the
            // fallback.
            map[id] = loc.Get("defaultProfileNames." + id, fallback);
        }

        return map;
    }

    public static Dictionary<string, bool> CreateDefaultHealthAlerts()
    {
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in AllProfileIds)
        {
            map[id] = true;
        }
        return map;
    }

    /// <summary>Defaulting rule: missing entry counts as enabled (back-compat for old configs).</summary>
    public bool IsHealthAlertEnabled(string profileId)
    {
        if (ProfileHealthAlerts.TryGetValue(profileId, out var value))
        {
            return value;
        }

        return true;
    }

    /// <summary>All slots default to manual rest.</summary>
    public static Dictionary<string, bool> CreateDefaultAutoRest()
    {
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in AllProfileIds)
        {
            map[id] = false;
        }
        return map;
    }

    /// <summary>Missing entry counts as disabled (opt-in per slot).</summary>
    public bool IsAutoRestEnabled(string profileId) =>
        ProfileAutoRest.TryGetValue(profileId, out var value) && value;

    /// <summary>All slots default to death alerts on.</summary>
    public static Dictionary<string, bool> CreateDefaultDeathAlerts()
    {
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in AllProfileIds)
        {
            map[id] = true;
        }
        return map;
    }

    /// <summary>Missing entry counts as enabled.</summary>
    public bool IsDeathAlertEnabled(string profileId)
    {
        return !ProfileDeathAlerts.TryGetValue(profileId, out var value) || value;
    }

    public static int NormalizeAutoRestMinutes(int value)
    {
        return ValidAutoRestMinutes.Contains(value) ? value : 0;
    }

    /// <summary>
    /// Unlisted values such as 250 drop to 0, not to the nearest listed cap.
    /// </summary>
    public static int NormalizeRestCpuCapBasisPoints(int value)
    {
        return ValidRestCpuCapBasisPoints.Contains(value)
            ? value
            : DefaultRestCpuCapBasisPoints;
    }

    public static int NormalizeGridColumns(int value) =>
        Math.Clamp(value, 1, 3);

    /// <summary>
    /// Stored trimmed and lowercased, so " 1280X720 " becomes "1280x720". Blank or unknown values
    /// become "tile-3x2".
    /// </summary>
    public static string NormalizeWindowSizePreset(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "tile-3x2";
        }

        var normalized = value.Trim().ToLowerInvariant();
        return ValidWindowSizePresets.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            ? normalized
            : "tile-3x2";
    }

    public static string NormalizeSoundMode(string? value)
    {
        // Anything other than "custom", including null, becomes "default".
        return string.Equals(value?.Trim(), "custom", StringComparison.OrdinalIgnoreCase) ? "custom" : "default";
    }

    public static string NormalizeScreenRestMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "hide-render";
        }

        var normalized = value.Trim().ToLowerInvariant();
        return ValidScreenRestModes.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            ? normalized
            : "hide-render";
    }

    public static string NormalizeScreenRestWindowBehavior(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "keep";
        }

        var normalized = value.Trim().ToLowerInvariant();
        return ValidScreenRestWindowBehaviors.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            ? normalized
            : "keep";
    }

    /// <summary>
    /// Blank or unknown values fall back to "chrome". Known values are stored trimmed and
    /// lowercase.
    /// </summary>
    public static string NormalizeBrowserEngine(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "chrome";
        }

        var normalized = value.Trim().ToLowerInvariant();
        return ValidBrowserEngines.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            ? normalized
            : "chrome";
    }

    /// <summary>Maps a user-supplied ID (any case, padded) to its canonical NC-XX form.</summary>
    public static bool TryNormalizeProfileId(string? rawId, out string canonicalId)
    {
        canonicalId = string.Empty;
        if (string.IsNullOrWhiteSpace(rawId))
        {
            return false;
        }

        // The match is exact after upper-casing, so " nc-03 " maps to "NC-03" but "NC-3" is
        // rejected. The returned string is the catalog's own instance.
        var upper = rawId.Trim().ToUpperInvariant();
        foreach (var id in AllProfileIds)
        {
            if (string.Equals(id, upper, StringComparison.Ordinal))
            {
                canonicalId = id;
                return true;
            }
        }

        return false;
    }

    /// <summary>Trims, flattens line breaks and caps the length at <see cref="MaxDisplayNameLength"/>.</summary>
    public static string SanitizeDisplayName(string? rawName, string fallback)
    {
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return fallback;
        }

        // Line breaks become spaces so a name stays on one line. The cut at 40 can land on a
        // space, hence the second Trim, so a 45-character name can end up 39 long.
        var cleaned = rawName.Trim().Replace("\r", " ").Replace("\n", " ");
        if (cleaned.Length > MaxDisplayNameLength)
        {
            cleaned = cleaned.Substring(0, MaxDisplayNameLength).Trim();
        }

        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
    }

    /// <summary>
    /// Falls back to the bare id, not the localised default label.
    /// </summary>
    public string GetDisplayName(string profileId)
    {
        if (ProfileDisplayNames.TryGetValue(profileId, out var name) && !string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        return profileId;
    }

    /// <summary>Profile count between the first six slots and all twelve canonical slots.</summary>
    public static int NormalizeProfileCount(int value) =>
        Math.Clamp(value, MinProfileCount, MaxProfileCount);

    /// <summary>Returns the ordered subset of canonical IDs that should run when only <paramref name="count"/> profiles are active.</summary>
    public static string[] GetActiveProfileIds(int count)
    {
        // Clamped, so a count of 3 still yields NC-01..NC-06 and 20 yields all twelve.
        var normalized = NormalizeProfileCount(count);
        return AllProfileIds[..normalized];
    }

    /// <summary>
    /// Active IDs (explicit <see cref="ActiveProfileIds"/> when set and non-empty, else first
    /// <see cref="ProfileCount"/> in canonical order), deduplicated and sorted.
    /// </summary>
    public string[] GetResolvedActiveProfileIds()
    {
        // An empty list is treated like null and falls through to the legacy count.
        if (ActiveProfileIds is {Count: > 0} explicitIds)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var canonicalOrder = new List<string>(explicitIds.Count);
            foreach (var raw in explicitIds)
            {
                // Unknown IDs are skipped, and duplicates that differ only in case count once. For
                // example, ["nc-05","NC-02","NC-05","x"] gives ["NC-02","NC-05"].
                if (TryNormalizeProfileId(raw, out var canonical) && seen.Add(canonical))
                {
                    canonicalOrder.Add(canonical);
                }
            }

            // If no entry survived, fall back to the legacy count so the result is never empty.
            if (canonicalOrder.Count > 0)
            {
                // Sorted by catalog position, so the order never depends on how the list was
                // stored.
                canonicalOrder.Sort((a, b) =>
                    Array.IndexOf(AllProfileIds, a).CompareTo(Array.IndexOf(AllProfileIds, b)));
                return canonicalOrder.ToArray();
            }
        }

        // Legacy: first N in canonical order.
        return GetActiveProfileIds(ProfileCount);
    }

    /// <summary>
    /// Adds the next missing canonical slot (NC-01..NC-12 order) to <see cref="ActiveProfileIds"/> /
    /// <see cref="ProfileCount"/>. Returns false when all 12 slots are already active.
    /// </summary>
    public bool TryAddNextProfileId(out string addedId)
    {
        addedId = string.Empty;
        var current = GetResolvedActiveProfileIds().ToList();
        var seen = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
        // Fills the lowest gap first: with NC-01..NC-03 and NC-05 active, NC-04 is added.
        foreach (var canonical in AllProfileIds)
        {
            if (seen.Contains(canonical))
            {
                continue;
            }

            current.Add(canonical);
            current.Sort((a, b) =>
                Array.IndexOf(AllProfileIds, a).CompareTo(Array.IndexOf(AllProfileIds, b)));
            // Writing the explicit list moves a legacy config into explicit mode. ProfileCount is
            // kept equal to its length.
            ActiveProfileIds = current;
            ProfileCount = current.Count;
            addedId = canonical;
            return true;
        }

        return false;
    }

    /// <summary>Removes one active slot; refuses the last slot or an unknown ID.</summary>
    public bool TryRemoveProfileId(string rawProfileId, out string? error)
    {
        error = null;
        if (!TryNormalizeProfileId(rawProfileId, out var canonical))
        {
            error = $"Invalid profile ID '{rawProfileId}'.";
            return false;
        }

        var resolved = GetResolvedActiveProfileIds().ToList();
        if (!resolved.Any(id => string.Equals(id, canonical, StringComparison.OrdinalIgnoreCase)))
        {
            error = $"Profile {canonical} is not in the active list.";
            return false;
        }

        // At least one slot must remain. This runs after the membership check, so an inactive id
        // reports "not in the active list" even when only one slot is left.
        if (resolved.Count <= 1)
        {
            error = "Cannot delete the last remaining screen.";
            return false;
        }

        resolved.RemoveAll(id => string.Equals(id, canonical, StringComparison.OrdinalIgnoreCase));
        ActiveProfileIds = resolved;
        ProfileCount = resolved.Count;
        return true;
    }

    /// <summary>
    /// Adds a valid canonical ID to the active set. Returns true when the active set changed.
    /// </summary>
    public bool EnsureProfileIdActive(string rawProfileId)
    {
        if (!TryNormalizeProfileId(rawProfileId, out var canonical))
        {
            // Invalid IDs and already-active IDs both return false, so false is not an error
            // signal.
            return false;
        }

        var current = GetResolvedActiveProfileIds().ToList();
        if (current.Any(id => string.Equals(id, canonical, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        current.Add(canonical);
        current.Sort((a, b) =>
            Array.IndexOf(AllProfileIds, a).CompareTo(Array.IndexOf(AllProfileIds, b)));
        ActiveProfileIds = current;
        ProfileCount = current.Count;
        return true;
    }

    public static int NormalizeWeightAlertThreshold(int value) =>
        Math.Clamp(value, 50, 100);

    /// <summary>
    /// Validates a user-supplied URL and rejects unsafe / non-HTTPS values.
    /// When invalid, callers should present the reason to the user; when the
    /// settings file itself is corrupt, <see cref="Normalize"/> falls back to
    /// <see cref="DefaultGameUrl"/>.
    /// </summary>
    public static bool TryValidateHttpsUrl(string? raw, out string normalizedUrl, out string? error)
    {
        normalizedUrl = string.Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Enter a full HTTPS game URL.";
            return false;
        }

        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            error = "Only valid absolute HTTPS URLs (https://...) are allowed.";
            return false;
        }

        normalizedUrl = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Out-of-range values are clamped, not reset: 50 becomes 200 and 60000 becomes 10000.
    /// </summary>
    public static int NormalizeStaggerDelayMs(int value) =>
        Math.Clamp(value, MinStaggerDelayMs, MaxStaggerDelayMs);

    /// <summary>
    /// Clamped to 2..10 seconds, so 1 becomes 2.
    /// </summary>
    public static int NormalizeSampleIntervalSeconds(int value) =>
        Math.Clamp(value, MinSampleIntervalSeconds, MaxSampleIntervalSeconds);

    public void Normalize()
    {
        // The error text is discarded here, and a bad stored URL silently reverts to the default.
        if (!TryValidateHttpsUrl(GameUrl, out var normalizedUrl, out _))
        {
            GameUrl = DefaultGameUrl;
        }
        else
        {
            GameUrl = normalizedUrl;
        }

        StaggerDelayMs = NormalizeStaggerDelayMs(StaggerDelayMs);
        SampleIntervalSeconds = NormalizeSampleIntervalSeconds(SampleIntervalSeconds);
        GridColumns = NormalizeGridColumns(GridColumns);
        WindowSizePreset = NormalizeWindowSizePreset(WindowSizePreset);
        SoundMode = NormalizeSoundMode(SoundMode);
        BrowserEngine = NormalizeBrowserEngine(BrowserEngine);
        ScreenRestMode = NormalizeScreenRestMode(ScreenRestMode);
        ScreenRestWindowBehavior = NormalizeScreenRestWindowBehavior(ScreenRestWindowBehavior);
        // An explicit list is canonicalised in place. If none of its entries is valid, the legacy
        // count is used instead and written back as an explicit list.
        if (ActiveProfileIds is {Count: > 0})
        {
            var resolved = GetResolvedActiveProfileIds().ToList();
            ActiveProfileIds = resolved;
            ProfileCount = resolved.Count;
        }
        else
        {
            ProfileCount = NormalizeProfileCount(ProfileCount);
        }

        WeightAlertThresholdPercent = NormalizeWeightAlertThreshold(WeightAlertThresholdPercent);
        AutoRestMinutes = NormalizeAutoRestMinutes(AutoRestMinutes);
        RestCpuCapBasisPoints = NormalizeRestCpuCapBasisPoints(RestCpuCapBasisPoints);
        // Forced on every load and save, so the values in the file for these two flags have no
        // effect.
        SafeMode = true;
        ExperimentalOptimizationsEnabled = false;

        // The per-slot maps are rebuilt with exactly the twelve catalog keys. Keys not in the
        // catalog are dropped, and maps that are null in the JSON are tolerated.
        var defaults = CreateDefaultDisplayNames();
        var normalizedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var normalizedAlerts = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var normalizedAutoRest = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var normalizedDeathAlerts = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in AllProfileIds)
        {
            if (ProfileDisplayNames is not null &&
                ProfileDisplayNames.TryGetValue(id, out var name) &&
                !string.IsNullOrWhiteSpace(name))
            {
                normalizedNames[id] = SanitizeDisplayName(name, defaults[id]);
            }
            else
            {
                normalizedNames[id] = defaults[id];
            }

            // Health alerts default to on; matches IsHealthAlertEnabled semantics.
            normalizedAlerts[id] = ProfileHealthAlerts is not null &&
                                   ProfileHealthAlerts.TryGetValue(id, out var alert) ? alert : true;
            // AutoRest defaults false; missing/null dict simply disables every slot.
            normalizedAutoRest[id] = ProfileAutoRest is not null &&
                                     ProfileAutoRest.TryGetValue(id, out var autoRest) && autoRest;
            // Death alerts default to on; matches IsDeathAlertEnabled semantics.
            normalizedDeathAlerts[id] = ProfileDeathAlerts is not null &&
                                        ProfileDeathAlerts.TryGetValue(id, out var death) ? death : true;
        }

        ProfileDisplayNames = normalizedNames;
        ProfileHealthAlerts = normalizedAlerts;
        ProfileAutoRest = normalizedAutoRest;
        ProfileDeathAlerts = normalizedDeathAlerts;
    }

    // ---------------------------------------------------------------------
    // Persistence
    // ---------------------------------------------------------------------

    public static AppSettings Load(string? pathOverride = null)
    {
        // A missing file returns defaults without creating one; nothing is written until Save.
        var path = pathOverride ?? ConfigPath;
        try
        {
            if (!File.Exists(path))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(path);
            // A file whose content is JSON null deserialises to null, hence the fallback.
            var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            settings.Normalize();
            return settings;
        }
        catch (JsonException)
        {
            // Corrupted file — never crash, reinstate defaults.
            return new AppSettings();
        }
        catch (IOException)
        {
            // Locked or unreadable files also yield defaults, and the file on disk is left
            // untouched.
            return new AppSettings();
        }
        catch (UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    public void Save(string? pathOverride = null)
    {
        // Normalises this instance in place before writing, so the caller's object changes too.
        Normalize();
        var path = pathOverride ?? ConfigPath;
        // GetDirectoryName gives null or empty for a bare file name. The write then goes to the
        // current directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writes to a side file and then replaces the target, so an interrupted write leaves the
        // previous settings file in place.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tempPath, path, overwrite: true);
    }
}
