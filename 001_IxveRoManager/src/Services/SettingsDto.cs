/*
 * Immutable record carrying the manager's settings as a single value; the first five positional
 * parameters must always be supplied, and every later one falls back to the default written beside
 * it.
 */
using System.Collections.Generic;

namespace IxveRo.Manager.Services;

/// <summary>
/// Record equality compares each member, but the dictionaries and the list compare by reference,
/// not contents; the nullable collections default to null rather than empty, so readers must handle
/// null.
/// </summary>
public sealed record SettingsDto(
    string GameUrl,
    int StaggerDelayMs,
    Dictionary<string, string> ProfileDisplayNames,
    string UserDataFolder,
    bool SafeMode,
    int GridColumns = 2,
    string WindowSizePreset = "tile-3x2",
    string SoundMode = "default",
    Dictionary<string, bool>? ProfileHealthAlerts = null,
    bool SafeEcoModeEnabled = false,
    string ScreenRestMode = "hide-render",
    string ScreenRestWindowBehavior = "keep",
    bool MuteOnScreenRest = true,
    bool LowMemoryHintOnRest = true,
    string BrowserEngine = "chrome",
    bool KeepChromeWindowsOnExit = true,
    string ChromeProfilesFolder = "",
    bool ChromeDetected = false,
    bool ShowRestCurtainWindow = true,
    int AutoRestMinutes = 0,
    Dictionary<string, bool>? ProfileAutoRest = null,
    bool EnableWindowsEcoQosOnRest = true,
    int RestCpuCapBasisPoints = 0,
    bool EnableGameHudMonitor = true,
    bool AutoWakeOnCharacterDeath = true,
    Dictionary<string, bool>? ProfileDeathAlerts = null,
    int ProfileCount = 6,
    bool EnableTaskbarGrouping = true,
    bool AutoOpenQuickSwitcher = false,
    int WeightAlertThresholdPercent = 90,
    IReadOnlyList<string>? ActiveProfileIds = null);
